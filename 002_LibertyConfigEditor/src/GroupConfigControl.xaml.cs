/*
 * Shows a group's editor elements in one panel. Elements go either in arrival order or, when the
 * control is built with sort true, into name order by insertion.
 */
using System;
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;

namespace LibertyConfigEditor
{
    /// <summary>
    /// Interaction logic for GroupConfigControl.xaml
    /// </summary>
    public partial class GroupConfigControl : UserControl
    {

        private bool sort;

        public GroupConfigControl(bool _sort = false)
        {
            InitializeComponent();

            sort = _sort;
        }

        public void Add(FrameworkElement element)
        {
            if (!sort)
            {
                panel.Children.Add(element);
                return;
            }
            // In sort mode each element's DataContext must be a ConfigEntry, since its Name is
            // compared below.
            ConfigEntry entry = element.DataContext as ConfigEntry;
            if (panel.Children.Count > 0)
            {
                bool inserted = false;
                foreach (var e in panel.Children)
                {
                    ConfigEntry cEntry = ((FrameworkElement)e).DataContext as ConfigEntry;
                    // The element goes before the first existing one whose entry name is greater
                    // or equal: with "A" and "C" present, "B" lands before "C", while "D" finds
                    // none and is appended.
                    if (entry.Name.CompareTo(cEntry.Name) <= 0)
                    {
                        // Inserting into the collection being looped over works only because the
                        // loop breaks right after.
                        panel.Children.Insert(panel.Children.IndexOf(e as UIElement), element);
                        inserted = true;
                        break;
                    }
                }
                if (!inserted)
                    panel.Children.Add(element);
            }
            else
                panel.Children.Add(element);
        }

        public void Clear()
        {
            panel.Children.Clear();
        }
    }
}
