using Microsoft.SqlServer.TransactSql.ScriptDom;
using System.Collections.Generic;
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
            Assert.DoesNotContain("DF_autonamed_", Script("VisitorLog="));
        }

        [Fact]
        public void VisitorLogNamesDefaultsAndLogsDroppedColumns()
        {
            string log = Path.GetTempFileName();

            string script = Script("VisitorLog=" + log);

            Assert.Matches(@"ADD \[Name\] NVARCHAR \(50\) CONSTRAINT DF_autonamed_[0-9a-f]{32} DEFAULT", script);
            Assert.Equal("-- alter table dbo.T1 drop column Legacy\r\n", File.ReadAllText(log));
        }

        [Fact]
        public void VisitorGetsThroughRebuildAndLogsTheDroppedColumnsTable()
        {
            string log = Path.GetTempFileName();
            IList<ParseError> errors;
            TSqlFragment fragment = new TSql160Parser(true).Parse(new StringReader("ALTER TABLE dbo.T1 REBUILD;\r\nALTER TABLE dbo.T2 DROP COLUMN C;"), out errors);

            fragment.Accept(new DefaultIgnoreVisitor(log));

            Assert.Empty(errors);
            Assert.Equal("-- alter table dbo.T2 drop column C\r\n", File.ReadAllText(log));
        }
    }
}
