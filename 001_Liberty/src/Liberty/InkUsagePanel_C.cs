/*
 * An ink level panel whose bindings read from the shared GUIInterface instance, which the
 * constructor sets as its data context. The older updateColourBar sets one colour's bar and label
 * by hand.
 */
using System;
using Communicator;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Liberty {
	public partial class InkUsagePanel : UserControl {
		public InkUsagePanel() {
			this.InitializeComponent();

			this.DataContext = GUIInterface.Instance;

		}

		/// <summary>
		/// Index 0 to 4 picks cyan, magenta, yellow or one of two black bars, and any other index
		/// does nothing. Height is half the percentage with integer division, so 75 gives 37, and
		/// the 180 degree turn about (15, 25) or (14, 25) flips the bar.
		/// </summary>
		[Obsolete]
		public void updateColourBar(int colourIndex, int percentage) {
			switch (colourIndex) {
				case 0:
                    Cyan.Height = percentage / 2;
                    Cyan.RenderTransform = new RotateTransform(180, 15.0, 25.0);
                    label_cyan.Content = percentage.ToString()+"%";
					break;
				case 1:
                    Magenta.Height = percentage / 2;
                    Magenta.RenderTransform = new RotateTransform(180, 15.0, 25.0);
                    label_magenta.Content = percentage.ToString()+"%";
					break;
				case 2:
                    Yellow.Height = percentage / 2;
                    Yellow.RenderTransform = new RotateTransform(180, 15.0, 25.0);
                    label_yellow.Content = percentage.ToString()+"%";
					break;
				case 3:
                    Black_1.Height = percentage / 2;
                    Black_1.RenderTransform = new RotateTransform(180, 14.0, 25.0);
                    label_black1.Content = percentage.ToString()+"%";
					break;
				case 4:
                    Black_2.Height = percentage / 2;
                    Black_2.RenderTransform = new RotateTransform(180, 14.0, 25.0);
                    label_black2.Content = percentage.ToString()+"%";
					break;
			}
		}

	}
}
