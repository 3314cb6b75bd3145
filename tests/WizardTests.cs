/*
 * Shows the wizard and walks its whole control tree to check the home page's texts, its buttons in
 * order, and moving to the sources page and back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace FenbeNia.Tests {
    public class WizardTests {
        static IEnumerable<Control> All(Control parent) {
            // Depth-first and parent before children, including hidden controls, which fixes the
            // button order asserted below.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        static string[] Texts(Form form) { return All(form).Select(c => c.Text).ToArray(); }

        /// <summary>
        /// Single throws unless exactly one button in the tree has that text.
        /// </summary>
        static void Click(Form form, string text) { All(form).OfType<Button>().Single(b => b.Text == text).PerformClick(); }

        [Fact]
        public void StartShowsHomeAndSourcesPageAndBack() {
            using (var wizard = new Wizard()) {
                wizard.Show();
                Assert.Contains("Set up your company", Texts(wizard));
                var buttons = All(wizard).OfType<Button>().Select(b => b.Text).ToArray();
                Assert.Equal(new[] { "Install FenbeNia for this user", "Find business exports", "Restore a previous snapshot", "Open FenbeNia" }, buttons);
                Click(wizard, "Find business exports");
                Assert.Contains("Where are your business files?", Texts(wizard));
                Click(wizard, "Back");
                Assert.Contains("Set up your company", Texts(wizard));
                // Texts also includes invisible controls, so this passes only if Back removes the
                // sources page from the tree.
                Assert.DoesNotContain("Where are your business files?", Texts(wizard));
            }
        }
    }
}
