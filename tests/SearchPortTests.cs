/*
 * Expects ListActSerPort to return "OK" and fill the combo box with COM1 and COM2, sorting the
 * items first so the listing order doesn't matter.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PL2100_Utilities.Tests
{
    public class SearchPortTests
    {
        [Fact]
        public void ListsTheMappedSerialPorts()
        {
            ComboBox comboBox = new ComboBox();

            Assert.Equal("OK", SearchPort.ListActSerPort(comboBox.Items));
            Assert.Equal(new[] { "COM1", "COM2" }, comboBox.Items.Cast<string>().OrderBy(p => p));
        }
    }
}
