using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ExSignRules.Classes;

namespace ExSignRules
{
  /// <summary>
  /// Interaction logic for SignatureTemplates.xaml
  /// </summary>
  public partial class SignatureTemplates : Window
  {
    /// <summary>
    /// Backing list for Template_list; RefreshTemplateList appends rows to it and binds it as
    /// ItemsSource.
    /// </summary>
    public List<Template_List> Template_listbox_list = new List<Template_List>();
    private string install_path;
    /// <summary>
    /// The checkbox checked last. It is disabled when checked, so a chosen template cannot be
    /// unchecked by clicking it again.
    /// </summary>
    CheckBox prechkd = new CheckBox();

    public SignatureTemplates()
    {
      InitializeComponent();
      // Read from the registry; it is the root of every Templates path here and in Appendimgtag.
      install_path = database_con.ReadKey("SOFTWARE\\ExSign\\", "InstallPath");
      RefreshTemplateList();
      htmlEditor.hidetoolbar();
      rtfhtmlEditor.hidetoolbar();
    }

    /// <summary>
    /// rebuilt is true only on the self-call after a rebuild, which takes the first branch, so the
    /// method recurses at most once. Any exception, such as a missing Templates folder, is caught
    /// before the list is bound and leaves Template_list without items.
    /// </summary>
    public void RefreshTemplateList(bool rebuilt = false)
    {
      htmlEditor.ContentHtml = "";
      rtfhtmlEditor.ContentHtml = "";
      sig_tab_txtblk.Text = "";
      try
      {

        DataTable DT = database_con.Reading_table("SELECT * FROM tblTemplates");
        // The table is used as it stands when its row count equals the number of .html files
        // under Templates, or when it was just rebuilt; any other count rebuilds it from disk.
        var foldercountperlist = Directory.GetFiles(install_path + "/Templates", "*.html", SearchOption.AllDirectories).Length;

        if (DT.Rows.Count == foldercountperlist || rebuilt)
        {
          int i = 0;
          if (DT.Rows.Count > 0)
          {
            for (i = 0; i < DT.Rows.Count; i++)
            {
              // Columns are read by position, so they depend on the table's column order rather
              // than on names.
              string Template_Name = DT.Rows[i][0].ToString();
              string Template_Html = DT.Rows[i][1].ToString();
              string Template_Rtf = DT.Rows[i][2].ToString();
              string Template_Text = DT.Rows[i][3].ToString();

              Template_listbox_list.Add(new Template_List()
              {
                Template_Name = Template_Name,
                Template_Html = Template_Html,
                Template_Rtf = Template_Rtf,
                Template_Text = Template_Text
              });
            }

          }

        }
        else
        {
          // Removes every row before the table is refilled from disk.
          database_con.Insert_rule("DELETE FROM tblTemplates");

          string[] HTML_Files = Directory.GetFiles(install_path + "/Templates", "*.html", SearchOption.AllDirectories);
          string[] Text_files = Directory.GetFiles(install_path + "/Templates", "*.txt", SearchOption.AllDirectories);

          int i = 0;

          for (i = 0; i < HTML_Files.Length; i++)
          {
            try
            {
              var html_text = File.ReadAllText(HTML_Files[i]);
              // Pairs each .html file with the .txt file in its own folder; a template whose text
              // file is missing is skipped.
              var sig_text = File.ReadAllText(Array.Find(Text_files, t => Path.GetDirectoryName(t) == Path.GetDirectoryName(HTML_Files[i])));

              // The folder name is the text between the separator after "Templates" and the last
              // separator. For "...\Templates\Blue\sig.html", startIndex lands on the "\" after
              // Templates and endIndex one character before "\sig.html", so Substring yields
              // "Blue". A deeper file such as "...\Templates\Blue\Dark\sig.html" yields
              // "Blue\Dark".
              string foldlistname = HTML_Files[i];
              int startIndex = foldlistname.IndexOf("Templates") + "Templates".Length;
              int endIndex = foldlistname.LastIndexOf("\\") - "\\".Length;
              string fold_name = foldlistname.Substring(startIndex + 1, endIndex - startIndex);

              // The HTML file's text fills both the HTML and the RTF columns. Single quotes are
              // doubled so that each value stays inside its SQL string literal.
              database_con.Insert_rule("INSERT INTO tblTemplates ( TemplateName, SignatureHtml, SignatureRtf, SignatureText) VALUES ('" + fold_name.Replace("'", "''") + "' , '" + html_text.Replace("'", "''") + "' , '" + html_text.Replace("'", "''") + "' , '" + sig_text.Replace("'", "''") + "' );");
            }
            catch (Exception ex) { }
          }

          // Calls itself again so the rebuilt table is read by the branch above, even when a
          // template failed to insert.
          RefreshTemplateList(true);
          return;
        }

        // Reached only through the first branch, since the rebuild branch returns after its
        // self-call.
        Template_list.ItemsSource = Template_listbox_list;

      }
      catch (Exception ex) { }
    }

    private void CheckBox_Checked(object sender, RoutedEventArgs e)
    {
      htmlEditor.ContentHtml = "";
      rtfhtmlEditor.ContentHtml = "";
      sig_tab_txtblk.Text = "";
      CheckBox cb = (CheckBox)sender;
       

      prechkd = cb;
      prechkd.IsEnabled = false;
      var template_List = cb.Tag as Template_List;
      htmlEditor.ContentHtml = template_List.Template_Html;
      rtfhtmlEditor.ContentHtml = template_List.Template_Rtf;
      sig_tab_txtblk.Text = template_List.Template_Text;
      // Once ContentHtml is set, each editor's BindingContent is rewritten so its image sources
      // point into this template's folder.
      htmlEditor.BindingContent =  Appendimgtag(htmlEditor.BindingContent.ToString(), template_List.Template_Name);
      rtfhtmlEditor.BindingContent = Appendimgtag(rtfhtmlEditor.BindingContent.ToString(), template_List.Template_Name);
      sig_tab_txtblk.Text = template_List.Template_Text;
    }

    /// <summary>
    /// Marks the click as handled when the item is already selected, so clicking a selected
    /// template does nothing further.
    /// </summary>
    private void ItemPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      var item = sender as ListBoxItem;

      e.Handled = item.IsSelected;
    }

    public string Appendimgtag(string signature, string foldername)
    {
      if (signature.Contains("<IMG"))
      {
        int index = 0;

        while ((index = signature.IndexOf("<IMG", index)) != -1)
        {
          string startcheck = signature.Substring(index);
          int endcheckstopindex = startcheck.IndexOf(">");
          string endcheck = startcheck.Substring(0, endcheckstopindex + 1);
          int startindex = endcheck.IndexOf("src") + "src".Length;
          int endindex = endcheck.LastIndexOf("\"") - 2;
          string imgname = endcheck.Substring(startindex + 2, endindex - startindex);
          if (!imgname.Contains("file:///"))
          {
            string image_name = "file:///" + install_path + "/Templates/" + foldername + "/" + imgname;
            signature = signature.Replace(imgname, image_name);
          }

          // The replacement only alters text after index, so index still marks this tag, and
          // stepping one past it makes the next search find the following tag.
          index++;
        }
      }

      if (signature.Contains("<img"))
      {
        int index = 0;

        while ((index = signature.IndexOf("<img", index)) != -1)
        {
          string startcheck = signature.Substring(index);
          int endcheckstopindex = startcheck.IndexOf(">");
          string endcheck = startcheck.Substring(0, endcheckstopindex + 1);
          int startindex = endcheck.IndexOf("src") + "src".Length;
          int endindex = endcheck.LastIndexOf("\"") - 2;
          string imgname = endcheck.Substring(startindex + 2, endindex - startindex);
          if (!imgname.Contains("file:///"))
          {
            string image_name = "file:///" + install_path + "/Templates/" + foldername + "/" + imgname;
            signature = signature.Replace(imgname, image_name);
          }

          index++;
        }
      }

      return signature;
    }

    /// <summary>
    /// Copies the preview into MainWindow, sets its change flags and enables its Save tab, so the
    /// loaded template counts there as unsaved edits.
    /// </summary>
    private void Load_template_Click(object sender, RoutedEventArgs e)
    {
      MainWindow main = (Owner as MainWindow);

      //HTML Sig Tab
      main.htmlEditor.ContentHtml = htmlEditor.ContentHtml;
      main.rtfhtmlEditor.ContentHtml = rtfhtmlEditor.ContentHtml;
      main.sig_tab_txtblk.Text = sig_tab_txtblk.Text;

      
      main.somethingchanged = true;
      main.Save_tab.Opacity = 1;
      main.Save_tab.IsHitTestVisible = true;
      main.db_sig_html_chng = true;
      main.db_sig_rtf_chng = true;
      Close();
    }

    private void Template_list_chkbox_Unchecked(object sender, RoutedEventArgs e)
    {
      
    }
  }

  /// <summary>
  /// Holds one row of tblTemplates; CheckBox_Checked reads it from the checkbox's Tag.
  /// </summary>
  public class Template_List
  {
    public string Template_Name { get; set; }

    public string Template_Html { get; set; }

    public string Template_Rtf { get; set; }

    public string Template_Text { get; set; }
  }
}
