/*
 * Loads the ini file into a Configuration and shows it with one tab per ConfigGroup, each holding
 * a GroupConfigControl with one typed control per entry. Each control gets a context menu whose
 * clicks come back to ContextMenuItem_Click. From there the handlers change the model and then
 * rebuild the affected tab's controls from it. Tab i and config.ConfigGroups element i must stay
 * the same group, because several handlers look groups up by tab index. On close, if something
 * changed and the file was loaded, it asks to save, commits and disables the write filter, writes
 * the file, then re-enables the filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using System.Diagnostics;

namespace LibertyConfigEditor
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Model behind every tab. After a failed read it is an empty Configuration with version
        /// "-", which Save writes without a version line.
        /// </summary>
        private Configuration config;
        /// <summary>
        /// Stays null when Read throws, and closeButton_Click then never saves, even if the user
        /// made edits.
        /// </summary>
        private string filePath;
        /// <summary>
        /// Set only by the two add handlers, so closing asks to save even when GetChangedList
        /// returns an empty list.
        /// </summary>
        private bool entryOrGroupAdded;

        public Configuration Config
        {
            get { return config; }
        }

        public MainWindow()
        {
            InitializeComponent();
            // Any exception from Read, such as a missing file or the ArgumentException for
            // duplicate uncommented names, falls back to an empty configuration. The finally block
            // binds and builds tabs in both cases.
            try
            {
                config = ConfigFileHandler.Read("LibertyConfig.ini");
                filePath = "LibertyConfig.ini";
            }
            catch (Exception)
            {
                config = new Configuration("-");
            }
            finally
            {
                this.DataContext = config;

                SetGroupControls();
            }

            // Sets the width of the tabs from the window width
            tabControl.Width = this.Width - 80;
        }

        /// <summary>
        /// Places the Groups in the tab pages.
        /// </summary>
        private void SetGroupControls()
        {
            Trigger t = new Trigger
            {
                Property = TabItem.IsSelectedProperty,
                Value = true
            };
            t.Setters.Add(new Setter
            {
                Property = TabItem.ForegroundProperty,
                Value = System.Windows.Media.Brushes.CornflowerBlue
            });

            // Tabs are appended in collection order with the header bound to the group's Name.
            // This is what keeps tab index and group index equal.
            foreach (ConfigGroup group in config.ConfigGroups)
            {
                TabItem tabItem = new TabItem();
                tabItem.DataContext = group;
                tabItem.SetBinding(TabItem.HeaderProperty, "Name");

                GroupConfigControl gcc = new GroupConfigControl(false);
                SetGroupControl(group, gcc);

                tabItem.Content = gcc;

                tabControl.Items.Add(tabItem);
            }

            // Both buttons need a group to act on. Window_Loaded disables them again when there
            // are no tabs.
            if (tabControl.Items.Count > 0)
            {
                addNewEntry.IsEnabled = true;
                removeGroup.IsEnabled = true;
            }
        }

        private void SetGroupControl(ConfigGroup group, GroupConfigControl gcc)
        {
            // add controls to Groupcontrol, by adding entries
            foreach (ConfigEntry e in group.Entries)
            {
                // Types are compared exactly, so an entry of any other type gets no control here.
                // It stays in its group and Save still writes it. Each branch passes its own
                // control type to CreateContextMenu, which picks the change-type options from it.
                if (e.GetType() == typeof(IntConfigEntry))
                {
                    IntConfigControl icc = new IntConfigControl
                    {
                        DataContext = e,
                        EditButtonContextMenu = CreateContextMenu(typeof(IntConfigControl), e)
                    };
                    gcc.Add(icc);
                }
                else if (e.GetType() == typeof(BoolConfigEntry))
                {
                    BoolConfigControl bcc = new BoolConfigControl
                    {
                        DataContext = e,
                        EditButtonContextMenu = CreateContextMenu(typeof(BoolConfigControl), e)
                    };
                    gcc.Add(bcc);
                }

                else if (e.GetType() == typeof(IntervallsConfigEntry))
                {
                    IntervallsConfigControl tcc = new IntervallsConfigControl
                    {
                        DataContext = e,
                        EditButtonContextMenu = CreateContextMenu(typeof(IntervallsConfigControl), e)
                    };
                    gcc.Add(tcc);
                }

                else if (e.GetType() == typeof(IPConfigEntry))
                {
                    IPConfigControl ipcc = new IPConfigControl
                    {
                        DataContext = e,
                        EditButtonContextMenu = CreateContextMenu(typeof(IPConfigControl), e)
                    };
                    gcc.Add(ipcc);
                }

                else if (e.GetType() == typeof(StringConfigEntry))
                {
                    StringConfigControl scc = new StringConfigControl
                    {
                        DataContext = e,
                        EditButtonContextMenu = CreateContextMenu(typeof(StringConfigControl), e)
                    };
                    gcc.Add(scc);
                }
                else if (e.GetType() == typeof(ListConfigEntry<int>))
                {
                    ListConfigControl lcc = new ListConfigControl
                    {
                        DataContext = e,
                        EditButtonContextMenu = CreateContextMenu(typeof(ListConfigControl), e)
                    };
                    gcc.Add(lcc);
                }
            }
        }

        /// <summary>
        /// Clears and recreates every control of the selected tab from that tab's group, so each
        /// control and menu is built fresh from the entry's current type and IsCommented. A tab
        /// must be selected, which Window_Loaded arranges at startup.
        /// </summary>
        public void UpdateCurrentGroupControl()
        {
            GroupConfigControl gcc = (tabControl.SelectedItem as TabItem).Content as GroupConfigControl;
            if (gcc != null)
            {
                gcc.Clear();
                SetGroupControl((tabControl.SelectedItem as TabItem).DataContext as ConfigGroup, gcc);
            }
        }

        /// <summary>
        /// Uses idx for both the tab and the group, which relies on the two orders matching.
        /// </summary>
        public void UpdateGroupControlAt(int idx)
        {
            GroupConfigControl gcc = (tabControl.Items.GetItemAt(idx) as TabItem).Content as GroupConfigControl;
            gcc.Clear();
            ConfigGroup cg = config.ConfigGroups.ElementAt(idx);
            SetGroupControl(cg, gcc);
        }

        /// <summary>
        /// Comments out every entry with this name in all groups, then uncomments the given entry
        /// and marks it changed, leaving it the only active one. With afterCommenting the name
        /// still has its leading "#": for example, "#Port" searches for entries named "Port".
        /// </summary>
        private void CheckForDuplicatedEntries(ConfigEntry entry, bool afterCommenting = false)
        {
            string name = afterCommenting ? entry.Name.Substring(1) : entry.Name;
            foreach (ConfigGroup group in config.ConfigGroups)
            {
                foreach (ConfigEntry ce in group.Entries.Where(e => e.Name == name).ToList())
                {
                    ce.IsCommented = true;
                }
            }
            entry.Changed = true;
            entry.IsCommented = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Selecting a tab here gives UpdateCurrentGroupControl and the menu handlers a
            // selected item to work on.
            if (tabControl.Items.Count > 0)
            {   // select the first tab at startup
                tabControl.SelectedIndex = 0;
            }
            else
            {
                addNewEntry.IsEnabled = false;
                removeGroup.IsEnabled = false;
            }
        }

        private void addNewGroup_Click(object sender, RoutedEventArgs e)
        {
            AddGroupDialog groupDialog = new AddGroupDialog();
            groupDialog.ShowDialog();

            if (groupDialog.DialogResult.Value == true)
            {
                // The name is wrapped in brackets, the same form Read passes header lines from the
                // file to this constructor.
                ConfigGroup group = new ConfigGroup("[" + groupDialog.GroupName + "]");
                config.Add(group);

                TabItem tabItem = new TabItem();
                tabItem.DataContext = group;
                tabItem.SetBinding(TabItem.HeaderProperty, "Name");

                // The new group is appended to both the model and the tabs, so the indices stay
                // aligned. Its control starts empty.
                GroupConfigControl gcc = new GroupConfigControl(false);
                tabItem.Content = gcc;

                tabControl.Items.Add(tabItem);


                entryOrGroupAdded = true; // to ask for saving file at close event

                if (tabControl.Items.Count > 0)
                {
                    addNewEntry.IsEnabled = true;
                    removeGroup.IsEnabled = true;
                }
            }
        }

        private void addNewEntry_Click(object sender, RoutedEventArgs e)
        {
            AddEntryDialog entryDialog = new AddEntryDialog();
            entryDialog.DataContext = config;
            bool? b = entryDialog.ShowDialog();
            if ( b.Value == true)
            {
                ConfigEntry entry = entryDialog.SelectedType;
                config.ConfigGroups.ElementAt(entryDialog.SelectedGroupIndex).Add(entry);

                CheckForDuplicatedEntries(entry);
                // Rebuilds the tab chosen in the dialog, which need not be the selected tab.
                UpdateGroupControlAt(entryDialog.SelectedGroupIndex);

                // to enable to ask to save the file at close event...
                entryOrGroupAdded = true;
            }
        }

        public void RemoveEntry(ConfigEntry entry)
        {
            // The entry is looked for only in the selected tab's group. Menus are only reachable
            // from that tab's visible controls.
            config.ConfigGroups.ElementAt(tabControl.SelectedIndex).Entries.Remove(entry);
            UpdateCurrentGroupControl();
        }

        public void CommentEntry(MenuItem item, ConfigEntry entry)
        {
            // The Comment item is checkable, so its IsChecked has already been toggled when Click
            // fires: true means the user just commented the entry.
            if (item.IsChecked)
            {
                entry.IsCommented = true;
                entry.Changed = true;
            }
            else
            {
                // Uncommenting goes through the duplicate check, so any other entry with the same
                // bare name gets commented out.
                CheckForDuplicatedEntries(entry, true);
                UpdateCurrentGroupControl();
            }
        }

        public void ChangeType(MenuItem item, ConfigEntry entry)
        {
            if (entry != null)
            {
                // Header text picks the target type, and an unknown header changes nothing. The
                // rebuild below runs either way and shows the entry's new control and menu.
                if (item.Header.Equals("Bool")) entry.ChangeType(typeof(BoolConfigEntry));
                else if (item.Header.Equals("Int")) entry.ChangeType(typeof(IntConfigEntry));
                else if (item.Header.Equals("Int list")) entry.ChangeType(typeof(ListConfigEntry<int>));
                else if (item.Header.Equals("Intervalls")) entry.ChangeType(typeof(IntervallsConfigEntry));
                else if (item.Header.Equals("IP address")) entry.ChangeType(typeof(IPConfigEntry));
                else if (item.Header.Equals("String")) entry.ChangeType(typeof(StringConfigEntry));
            }
            UpdateCurrentGroupControl();
        }

        private void removeGroup_Click(object sender, RoutedEventArgs e)
        {
            RemoveGroupDialog groupDialog = new RemoveGroupDialog();
            groupDialog.DataContext = config;
            bool? b = groupDialog.ShowDialog();
            if (b.Value == true)
            {
                int groupIndex = groupDialog.SelectedGroupIndex;
                // The same index is removed from the model and the tabs to keep them aligned.
                config.ConfigGroups.RemoveAt(groupIndex);
                tabControl.Items.RemoveAt(groupIndex);

                if (tabControl.Items.Count == 0)
                {
                    addNewEntry.IsEnabled = false;
                    removeGroup.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// The menu's DataContext is the entry, which the items inherit, so ContextMenuItem_Click
        /// reads the entry from the clicked item. "Change type" is the last main item, so parent
        /// ends the loop pointing at it and the submenu items are attached there. It gets no click
        /// handler of its own.
        /// </summary>
        private ContextMenu CreateContextMenu(Type controlType, ConfigEntry entry)
        {
            ContextMenu cm = new ContextMenu();
            cm.DataContext = entry;

            // loop for main menu items
            string[] mainObjs = new string[] { "Comment", "Remove", "Rename", "Move up", "Move down",
                "Move to..." , "Change type" };
            MenuItem parent = null;
            foreach (string mainObj in mainObjs)
            {
                MenuItem mainMi = new MenuItem();
                mainMi.Height = 40; mainMi.Header = mainObj;
                if (mainObj == "Comment")
                {
                    mainMi.IsCheckable = true;
                    mainMi.IsChecked = entry.IsCommented;
                }
                if (mainObj != "Change type")
                    mainMi.Click += new RoutedEventHandler(ContextMenuItem_Click);
                cm.Items.Add(mainMi);
                parent = mainMi;
            }

            // loop for typing submenu items
            string[] submenus = null;
            // Options leave out the current type. String can become any other type, Bool and Int
            // can become each other or String, and the rest can only become String.
            if (controlType == typeof(StringConfigControl))
                submenus = new string[] { "Bool", "Int", "Int list", "Intervalls", "IP address" };
            else if (controlType == typeof(BoolConfigControl))
                submenus = new string[] { "Int", "String" };
            else if (controlType == typeof(IntConfigControl))
                submenus = new string[] { "Bool", "String" };
            else if (controlType == typeof(IntervallsConfigControl) || controlType == typeof(ListConfigControl) || controlType == typeof(IPConfigControl))
                submenus = new string[] { "String" };

            // All six control types built in SetGroupControl have a case above, so submenus is set
            // for every call made here.
            foreach (string submenu in submenus)
            {
                MenuItem submi = new MenuItem();
                submi.Header = submenu; submi.Height = 40;
                submi.Click += new RoutedEventHandler(ContextMenuItem_Click);
                parent.Items.Add(submi);
            }
            return cm;
        }

        private void ContextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            ConfigEntry entry = mi.DataContext as ConfigEntry;

            // A submenu item's Parent is the "Change type" MenuItem. A main item's Parent is the
            // ContextMenu, so this cast gives null and the main-menu branch runs.
            MenuItem parent = (mi.Parent as MenuItem);
            if (parent != null)
            {    // if current sender has a parent it is from type sub menu
                if (parent.Header is string)
                {
                    switch (parent.Header as string)
                    {
                        case "Change type":
                            ChangeType(mi, entry);
                            break;
                    }
                }
            }
            else if (mi.Header is string)
            {   // otherwise it is from main menu
                switch (mi.Header as string)
                {
                    case "Comment":
                        CommentEntry(mi, entry);
                        break;
                    case "Remove":
                        RemoveEntry(entry);
                        break;
                    case "Rename":
                        RenameEntry(entry);
                        break;
                    case "Move up":
                        MoveUp(entry);
                        break;
                    case "Move down":
                        MoveDown(entry);
                        break;
                    case "Move to...":
                        MoveTo(entry);
                        break;
                }
            }
        }

        private void MoveTo(ConfigEntry entry)
        {
            MoveToDialog movedialog = new MoveToDialog();
            movedialog.DataContext = config;
            if (movedialog.ShowDialog().Value == true)
            {
                // Takes the entry's group to be the selected tab's group. Choosing that same group
                // in the dialog does nothing.
                ConfigGroup thisGroup = config.ConfigGroups.ElementAt(tabControl.SelectedIndex);
                ConfigGroup otherGroup = config.ConfigGroups.ElementAt(movedialog.SelectedGroupIndex);
                
                if (thisGroup != otherGroup)
                {
                    thisGroup.Remove(entry);
                    otherGroup.Add(entry);
                    UpdateCurrentGroupControl();

                    UpdateGroupControlAt(movedialog.SelectedGroupIndex);
                }
            }
        }

        private void MoveDown(ConfigEntry entry)
        {
            ConfigGroup group = (tabControl.SelectedItem as TabItem).DataContext as ConfigGroup;
            // Remove then Insert at idx + 1: with [A,B,C], moving A (idx 0) gives [B,C] and then
            // [B,A,C]. The last entry is left where it is.
            int idx = group.Entries.IndexOf(entry);
            if (idx != group.Entries.Count - 1)
            {
                group.Entries.Remove(entry);
                group.Entries.Insert(idx + 1, entry);
                UpdateCurrentGroupControl();
            }
        }

        private void MoveUp(ConfigEntry entry)
        {
            ConfigGroup group = (tabControl.SelectedItem as TabItem).DataContext as ConfigGroup;
            // With [A,B,C], moving C (idx 2) gives [A,B] and then Insert at 1 gives [A,C,B]. The
            // first entry stays put.
            int idx = group.Entries.IndexOf(entry);
            if (idx != 0)
            {
                group.Entries.Remove(entry);
                group.Entries.Insert(idx - 1, entry);
                UpdateCurrentGroupControl();
            }
        }

        private void RenameEntry(ConfigEntry entry)
        {
            RenameDialog renameDialog = new RenameDialog();
            bool? b = renameDialog.ShowDialog();
            if (b.Value == true)
            {
                entry.Name = renameDialog.NewName;
                // After the rename, other entries already using the new name are commented out.
                // The renamed entry is uncommented and marked changed, even if it was commented
                // before.
                CheckForDuplicatedEntries(entry);
                UpdateCurrentGroupControl();
            }
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            // changes have been made
            if (config.GetChangedList().Count > 0 || entryOrGroupAdded)
            {
                // Whatever the user answers, and also when filePath is null, execution reaches
                // Close without another prompt.
                SaveDialog save = new SaveDialog();

                if (filePath != null)
                {
                    if (save.ShowDialog().Value == true)
                    {
                        // Hides the window before the external commands run. The first of them is
                        // waited on.
                        this.Hide();

                        // commit and disable the write filter so that the saved file persists
                        Process exeProc = new Process();
                        exeProc.StartInfo = new ProcessStartInfo("cmd.exe", "/c ewfmgr -commitanddisable -live -all");
                        exeProc.StartInfo.CreateNoWindow = true;
                        exeProc.StartInfo.UseShellExecute = false;
                        // WaitForExit makes the commit and disable finish before Save writes the
                        // file.
                        exeProc.Start(); exeProc.WaitForExit();

                        ConfigFileHandler.Save(config, filePath);

                        // re-enable the write filter
                        Process exeProc2 = new Process();
                        exeProc2.StartInfo = new ProcessStartInfo("cmd.exe", "/c ewfmgr -enable -all");
                        exeProc2.StartInfo.CreateNoWindow = true;
                        exeProc2.StartInfo.UseShellExecute = false;
                        // This process is not waited on, and the window closes right after
                        // starting it.
                        exeProc2.Start();
                    }
                }
            }
            // close the window
            this.Close();
        }
    }
}
