using System.IO;
using Xunit;

namespace DeploymentPlanContributors.Tests
{
    public class DeploymentIgnoreContributorTests
    {
        private static string Script(string arguments)
        {
            return Example.Program.Script(File.ReadAllText("old.sql"), File.ReadAllText("new.sql"), arguments);
        }

        [Fact]
        public void NamedObjectsLoseTheirCreateAndAlterSteps()
        {
            string script = Script("Ignore=[dbo].[V1]\r\n[dbo].[V2]");

            Assert.DoesNotContain("CREATE VIEW [dbo].[V1]", script);
            Assert.DoesNotContain("ALTER VIEW [dbo].[V2]", script);
            Assert.Contains("ALTER TABLE [dbo].[T1] DROP COLUMN [Legacy]", script);
        }

        [Fact]
        public void WithoutArgumentsTheObjectsAreDeployed()
        {
            string script = Script(string.Empty);

            Assert.Contains("CREATE VIEW [dbo].[V1]", script);
            Assert.Contains("ALTER VIEW [dbo].[V2]", script);
        }
    }
}
