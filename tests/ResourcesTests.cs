/*
 * Finds by reflection every static non-public Bitmap property of the Resources class, expects 23
 * of them, and checks that each one returns a Bitmap.
 */
using System.Drawing;
using System.Linq;
using System.Reflection;
using Xunit;

namespace PL2100_Utilities.Tests
{
    public class ResourcesTests
    {
        [Fact]
        public void EveryBitmapNameGivesABitmap()
        {
            PropertyInfo[] bitmaps = typeof(Properties.Resources).GetProperties(BindingFlags.Static | BindingFlags.NonPublic)
                .Where(p => p.PropertyType == typeof(Bitmap)).ToArray();

            Assert.Equal(23, bitmaps.Length);
            foreach (PropertyInfo bitmap in bitmaps)
                Assert.IsType<Bitmap>(bitmap.GetValue(null));
        }
    }
}
