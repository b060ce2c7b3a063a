using Microsoft.SqlServer.Dac;
using Microsoft.SqlServer.Dac.Model;
using System;
using System.IO;
using DeploymentPlanContributors;

namespace Example
{
    // Does SqlPackage's /Action:Script with /TargetFile: old.sql is the target, new.sql the source.
    public static class Program
    {
        public static void Main(string[] args)
        {
            Console.Write(Script(File.ReadAllText(args[0]), File.ReadAllText(args[1]), args.Length > 2 ? args[2] : string.Empty));
        }

        public static string Script(string oldSchema, string newSchema, string arguments)
        {
            DacDeployOptions options = new DacDeployOptions
            {
                AdditionalDeploymentContributors = DeploymentIgnoreContributor.ContributorId,
                AdditionalDeploymentContributorArguments = arguments
            };
            return DacServices.GenerateDeployScript(Package(newSchema), Package(oldSchema), "Example", options);
        }

        private static DacPackage Package(string schema)
        {
            MemoryStream stream = new MemoryStream();
            using (TSqlModel model = new TSqlModel(SqlServerVersion.Sql160, new TSqlModelOptions()))
            {
                model.AddObjects(schema);
                DacPackageExtensions.BuildPackage(stream, model, new PackageMetadata());
            }
            stream.Position = 0;
            return DacPackage.Load(stream);
        }
    }
}
