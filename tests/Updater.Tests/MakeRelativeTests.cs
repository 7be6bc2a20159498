/*
 * Checks updater.MakeRelative: the same folder gives an empty string, a subfolder gives its path
 * relative to the root with the trailing separator kept, and a path that is not under the given
 * root comes back unchanged.
 */
using System.IO;
using Xunit;

namespace Updater.Tests
{
    public class MakeRelativeTests
    {
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "app") + Path.DirectorySeparatorChar;

        [Fact]
        public void SameFolderIsEmpty()
        {
            Assert.Equal("", updater.MakeRelative(Root, Root));
        }

        [Fact]
        public void SubfolderIsRelativeToTheRoot()
        {
            string sub = Path.Combine(Root, "sub") + Path.DirectorySeparatorChar;

            Assert.Equal("sub" + Path.DirectorySeparatorChar, updater.MakeRelative(Root, sub));
        }

        [Fact]
        public void PathUnderAnotherRootStaysAsItIs()
        {
            string other = Path.Combine("other", "file.txt");

            Assert.Equal(other, updater.MakeRelative(Path.Combine("app", "sub"), other));
        }
    }
}
