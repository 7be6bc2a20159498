/*
 * Checks the generated Resources class. Every non-public static string property must be non-empty,
 * the copy-error text must hold the "%s" that MainForm replaces, and the three icons must load at
 * 16 pixels wide.
 */
using System.Reflection;
using Updater.Properties;
using Xunit;

namespace Updater.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void EveryStringIsFound()
        {
            foreach (PropertyInfo property in typeof(Resources).GetProperties(BindingFlags.Static | BindingFlags.NonPublic))
            {
                if (property.PropertyType == typeof(string))
                    Assert.False(string.IsNullOrEmpty((string)property.GetValue(null)), property.Name);
            }
            Assert.Equal("Couldn't copy %s.", Resources.txtErrorCopying);
        }

        [Fact]
        public void IconsLoad()
        {
            Assert.Equal(16, Resources.Files_Add_File_icon.Width);
            Assert.Equal(16, Resources.Network_Connected_icon.Width);
            Assert.Equal(16, Resources.Network_Disconnected_icon.Width);
        }
    }
}
