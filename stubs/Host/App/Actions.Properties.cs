// The stand-in environment's batch action for the Properties dialog of the main window.
using System;
using System.Linq;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Host
{
    public partial class Actions
    {
        /// <summary>
        /// properties NAME [check|uncheck|click CONTROL | select CONTROL ITEM]...: the object's
        /// Properties dialog as the main window shows it; the named controls of its pages are
        /// operated, then OK saves. The pages are printed before, and as reloaded after, OK.
        /// </summary>
        [HostAction("properties")]
        void Properties(string[] args)
        {
            Guid guid = FindObject(args[0]);
            using (var dialog = new PropertiesDialog(Primary.Handle, guid))
            {
                PrintPages(dialog);
                if (args.Length == 1)
                    return;
                dialog.Show();
                for (int i = 1; i < args.Length; i += args[i] == "select" ? 3 : 2)
                {
                    Control control = dialog.Controls.Find(args[i + 1], true).FirstOrDefault();
                    if (control == null)
                        throw new ArgumentException("No control " + args[i + 1]);
                    if (args[i] == "check" || args[i] == "uncheck")
                        ((CheckBox)control).Checked = args[i] == "check";
                    else if (args[i] == "select")
                        ((ComboBox)control).SelectedItem = args[i + 2];
                    else if (args[i] == "click")
                        ((Button)control).PerformClick();
                    else
                        throw new ArgumentException("Unknown operation " + args[i]);
                }
                dialog.Accept();
                HostServices.Out("OK");
            }
            using (var dialog = new PropertiesDialog(Primary.Handle, guid))
                PrintPages(dialog);
        }

        private static void PrintPages(PropertiesDialog dialog)
        {
            foreach (TabPage page in dialog.Tabs.TabPages)
            {
                HostServices.Out("page " + page.Text);
                PrintControls(page);
            }
        }

        private static void PrintControls(Control parent)
        {
            foreach (Control control in parent.Controls.Cast<Control>().OrderBy(c => c.Top))
            {
                if (control is CheckBox box)
                    HostServices.Out("  " + box.Name + " '" + box.Text + "': " + (box.Checked ? "on" : "off"));
                else if (control is ComboBox combo)
                    HostServices.Out("  " + combo.Name + ": " + string.Join(" | ", combo.Items.Cast<object>().Select(x => "'" + x + "'"))
                        + ", selected " + (combo.SelectedItem != null ? "'" + combo.SelectedItem + "'" : "none"));
                else if (control is Button button)
                    HostServices.Out("  " + button.Name + " '" + button.Text + "'");
                PrintControls(control);
            }
        }
    }
}
