/*
 * A dialog that reads the domain host, user name and encrypted password from the ExSign registry
 * key. It binds to that directory over LDAP with secure, signed and sealed authentication, and
 * builds a tree of MenuItem nodes, one per organizational unit, for the user to pick from. The
 * constructor calls Load_Tree, in which Get_OU makes the root node and Get_Child_OU recurses one
 * level at a time. On every close the owning MainWindow's Ou_Path receives the selected node's
 * Full_Path or an empty string, so the window needs a MainWindow as its Owner.
 */
using ExSignLib;
using System;
using System.DirectoryServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ExSignRules
{
    /// <summary>
    /// Interaction logic for OU_Tree.xaml
    /// </summary>
    public partial class OU_Tree : Window
    {
        /// <summary>
        /// Set only by Save; Window_Closed uses it to tell a Save from any other way of closing the
        /// window.
        /// </summary>
        bool IsNonCloseButtonClicked;

        string slctd_path = "";

        int dc;
        /// <summary>
        /// Root of the OU tree, built by Get_OU; it is null until that happens.
        /// </summary>
        MenuItem OU_members;
        public OU_Tree()
        {
            // The wait cursor covers only the XAML load; the arrow is restored before the
            // directory walk in Load_Tree runs.
            this.Cursor = Cursors.Wait;
            InitializeComponent();
            this.Cursor = Cursors.Arrow;
            Load_Tree();
            hlptxt11.Text = " To check user existence in a specific Organizational Unit, please select "
                + "\n an Organizational Unit below and click Save to continue.";
        }

        private void Load_Tree()
        {
            String SubKey = "SOFTWARE\\ExSign\\";

            // The password is stored encrypted and is decrypted with the user name as salt. DecStr
            // returns an empty string on failure, which skips the directory lookup below.
            String szHost = Classes.database_con.ReadKey(SubKey, "Domain");
            String szUser = Classes.database_con.ReadKey(SubKey, "Username");
            String szPassword = DecStr(Classes.database_con.ReadKey(SubKey, "Password"), szUser);

            // All three values must be non-empty, otherwise no directory query is made.
            if (szHost != "" && szUser != "" && szPassword != "")
            {
                if (Get_OU(szHost, szUser, szPassword))
                {
                    dc = 1;
                }
                else
                {
                    dc = 0;
                }
            }

            ou_tree_elmnt.Items.Add(OU_members);
        }

        private void Cancel_settings_Click(object sender, RoutedEventArgs e)
        {
            (Owner as MainWindow).Ou_Path = "";
            Close();
        }

        private void Save_settings_Click(object sender, RoutedEventArgs e)
        {
            IsNonCloseButtonClicked = true;
        
            // SelectedValue is the bound MenuItem, and its Full_Path becomes the owner's Ou_Path;
            // with nothing selected, Ou_Path is set to an empty string.
            if ((ou_tree_elmnt.SelectedValue != null) && ((ou_tree_elmnt.SelectedValue as MenuItem).Full_Path != null))
            {
                (Owner as MainWindow).Ou_Path = (ou_tree_elmnt.SelectedValue as MenuItem).Full_Path;
            }
            else
            {
                (Owner as MainWindow).Ou_Path = "";
            }

            // Close raises Window_Closed, which writes Ou_Path again from the same selection
            // because IsNonCloseButtonClicked is now true.
            Close();
        }
        private void Ou_tree_elmnt_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            
        }

        private bool Get_OU(string szHost, string szUser, string szPassword)
        {
            bool value = false;
            String[] credentials = {
                szHost,
                szUser,
                szPassword
            };

            // The DirectoryEntry constructor does not contact the server, so a failed login only
            // surfaces once a property is read inside the try below.
            DirectoryEntry root = new DirectoryEntry(
                string.Format("LDAP://{0}", credentials.GetValue(0).ToString()),
                credentials.GetValue(1).ToString(),
                credentials.GetValue(2).ToString(),
                AuthenticationTypes.Secure |
                AuthenticationTypes.Signing |
                AuthenticationTypes.Sealing);

            if (root != null)
            {
                try
                {
                    // Reading Name forces the bind, so bad credentials or an unreachable host
                    // throw here and Get_OU returns false.
                    string szBaseDN = root.Name;

                    OU_members = new MenuItem
                    {
                        Title = szBaseDN,
                        Full_Path = szBaseDN
                    };

                    string szFilter = "(objectCategory=organizationalUnit)";
                    using (DirectorySearcher searcher = new DirectorySearcher(root))
                    {
                        searcher.Filter = szFilter;
                        searcher.SearchScope = SearchScope.Subtree;

                        // An empty parent makes Get_Child_OU start from the domain root path built
                        // from the host.
                        Get_Child_OU("", szHost, OU_members, credentials);
                    }
                    // Reached only when the whole recursive walk completed; an exception anywhere
                    // in it leaves value false.
                    value = true;
                }
                catch (System.Exception)
                {
                }

            }
            root.Close();
            return value;
        }
        /// <summary>
        /// Depth-first walk that lists the OUs exactly one level below szPath and adds a MenuItem
        /// for each under Child_OU. It then recurses into each result, so the tree mirrors the OU
        /// nesting.
        /// </summary>
        private void Get_Child_OU(String Parent_OU, String szHost, MenuItem Child_OU, String[] credentials)
        {
            char delim = ',';
            string ou_dc = ",DC=";
            string hostPrefix = "LDAP://" + szHost + "/";
            string ou = "OU=";
            int Start = 0;
            string szPath;
            if (Parent_OU != "")
            {
                szPath = Parent_OU;
            }
            else
            {
                szPath = string.Format("LDAP://{0}", credentials.GetValue(0).ToString());
            }
            DirectoryEntry root = new DirectoryEntry(szPath,
                            credentials.GetValue(1).ToString(),
                            credentials.GetValue(2).ToString(),
                            AuthenticationTypes.Secure |
                            AuthenticationTypes.Signing |
                            AuthenticationTypes.Sealing);

            string szFilter = "(objectCategory=organizationalUnit)";
            using (DirectorySearcher searcher = new DirectorySearcher(root))
            {
                searcher.SearchScope = SearchScope.OneLevel;
                searcher.Filter = szFilter; SearchResultCollection results = searcher.FindAll();
                if (results != null)
                {
                    foreach (SearchResult result in results)
                    {
                        string ouPath = result.Path.Replace(hostPrefix, string.Empty).Replace(ou, string.Empty);
                        int Lgth = ouPath.IndexOf(ou_dc, StringComparison.Ordinal);
                        string NewValue = ouPath.Substring(Start, Lgth).Split(delim)[0];

                        // Full_Path keeps the OU= markers, for example
                        // "OU=Sales,OU=Staff,DC=x,DC=y"; this is the value Save hands to the
                        // owner.
                        string Fpath = result.Path.Replace(hostPrefix, string.Empty);

                        MenuItem newchildMenu = new MenuItem
                        {
                            Title = NewValue,
                            Full_Path = Fpath
                        };
                      

                        Child_OU.Items.Add(newchildMenu);

                        // Passing the full LDAP path roots the child search at this OU.
                        Get_Child_OU(result.Path, szHost, newchildMenu, credentials);
                    }
                    return;
                }
            }
            return;
        }

        private string GetSRPropertyStr(SearchResult sr, string szProperty)
        {
            string szPropertyVal = string.Empty;
            try
            {
                if (sr.Properties[szProperty] != null && sr.Properties[szProperty].Count > 0 && sr.Properties[szProperty][0] != null)
                    szPropertyVal = sr.Properties[szProperty][0].ToString();
            }
            catch (System.Exception)
            {
            }
            return szPropertyVal;
        }

        private static string EncStr(string decString, string decSalt)
        {
            string encStr = string.Empty;
			try
			{ encStr = CryptoHelper.Encrypt(decString, decSalt); }
			catch { }
            return encStr;
        }

        /// <summary>
        /// Returns an empty string when decryption throws, so Load_Tree treats an unreadable
        /// password as missing.
        /// </summary>
        private static string DecStr(string encString, string encSalt)
        {
            string decStr = string.Empty;
			try
			{ decStr = CryptoHelper.Decrypt(encString, encSalt); }
			catch { }
            return decStr;
        }

        /// <summary>
        /// Runs on every close, including Save, Cancel and the title-bar button. Only after Save is
        /// the selection kept; every other close leaves Ou_Path empty.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (IsNonCloseButtonClicked)
            {
                if ((ou_tree_elmnt.SelectedValue != null) && ((ou_tree_elmnt.SelectedValue as MenuItem).Full_Path != null))
                {
                    (Owner as MainWindow).Ou_Path = (ou_tree_elmnt.SelectedValue as MenuItem).Full_Path;
                }
                else
                {
                    (Owner as MainWindow).Ou_Path = "";
                }
            }
            else
            {
                (Owner as MainWindow).Ou_Path = "";
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
           
        }

        private void IterateTree(ItemsControl ic)
        {
            foreach (MenuItem item in ic.Items)
            {
                    if (item.Full_Path == slctd_path)
                    {
                        TreeViewItem tvi = ou_tree_elmnt.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
                        if (tvi != null)
                            tvi.IsSelected = true;
                    }
                
                if (item.Items.Count > 0)
                {
                    TreeViewItem tvi = ic.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
                    if (tvi != null)
                        IterateTree(tvi);
                }
            }
        }

        /// <summary>
        /// Depth-first search for the TreeViewItem that holds o, checking an items control's own
        /// children before descending into each generated child container.
        /// </summary>
        public static TreeViewItem FindTviFromObjectRecursive(ItemsControl ic, object o)
        {
            //Search for the object model in first level children (recursively)
            TreeViewItem tvi = ic.ItemContainerGenerator.ContainerFromItem(o) as TreeViewItem;
            if (tvi != null) return tvi;
            //Loop through user object models
            foreach (object i in ic.Items)
            {
                //Get the TreeViewItem associated with the iterated object model
                TreeViewItem tvi2 = ic.ItemContainerGenerator.ContainerFromItem(i) as TreeViewItem;
                // tvi2 is null for items whose container has not been generated; those are
                // skipped.
                if (tvi2 == null) continue;
                tvi = FindTviFromObjectRecursive(tvi2, o);
                if (tvi != null) return tvi;
            }
            return null;
        }
    }

    /// <summary>
    /// Tree node bound to the TreeView: Title is the displayed text, Full_Path is the path without
    /// the LDAP host prefix, and Items holds the child OUs. Because this class is declared in
    /// ExSignRules, it, and not the WPF control of the same name, is what MenuItem means throughout
    /// this file.
    /// </summary>
    public class MenuItem
    {
        public MenuItem()
        {
            // Items starts empty so Get_Child_OU can add children without a null check.
            this.Items = new System.Collections.ObjectModel.ObservableCollection<MenuItem>();
        }

        public String Title { get; set; }
        public String Full_Path { get; set; }
        public System.Collections.ObjectModel.ObservableCollection<MenuItem> Items { get; set; }

    }
}
