/*
 * A new project's list names the project folder, prints no error and no indented lines below the
 * project.
 */
using Xunit;

namespace ImagePool.Tests
{
    public class StartTests
    {
        [Fact]
        public void NewProjectListsEmpty()
        {
            var host = new TestHost();
            string output = host.Run("new", "list", "close");
            Assert.Contains("project " + host.Folder, output);
            Assert.DoesNotContain("error", output);
            Assert.DoesNotContain("\n  ", output);
        }
    }
}
