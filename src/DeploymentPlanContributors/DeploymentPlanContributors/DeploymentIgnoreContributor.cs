/*
 * Filters a DacFx deployment plan. The plan modifier reads its deployment arguments, walks the
 * plan's steps between the end of the pre-deployment script and the start of the post-deployment
 * script, and drops create or alter steps whose source object is named in the arguments. When a
 * "VisitorLog" argument is given, every other ScriptDom step's script is passed to a
 * DefaultIgnoreVisitor. That visitor names unnamed default constraints and appends each column
 * drop it finds to the log file.
 */
using Microsoft.SqlServer.Dac;
using Microsoft.SqlServer.Dac.Deployment;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.Dac.Model;

namespace DeploymentPlanContributors
{
    [ExportDeploymentPlanModifier(DeploymentIgnoreContributor.ContributorId, "1.0.0.0")]
    public class DeploymentIgnoreContributor : DeploymentPlanModifier
    {
        public const string ContributorId = "DeploymentPlanContributors.DeploymentIgnoreContributor";
        public const string ErrorViaPublishMessage = "Data Motion Detected!";
        public const string ErrorViaThrownException = "Data Motion Detected!";

        /// <summary>
        /// Gathers the names to skip and the log path first, then makes a single pass over the
        /// linked list of plan steps.
        /// </summary>
        protected override void OnExecute(DeploymentPlanContributorContext context)
        {
            List<string> arguments = new List<string>();
            string visitorLog = string.Empty;
            // read arguments passed in
            foreach (var arg in context.Arguments)
            {
                if(arg.Key == "VisitorLog")
                {
                    visitorLog = arg.Value;
                }
                else
                {
                    // Every non-log argument value may carry several names separated by CRLF;
                    // blank lines are dropped, and all names go into one list.
                    arguments.AddRange(arg.Value.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries));

                }
            }

            DeploymentStep currentStep = context.PlanHandle.Head;
            var pastPreDeployScript = false;

            while (currentStep != null)
            {
                // The next step is read before any removal, so removing the current step does not
                // cut the walk short.
                DeploymentStep stepToCheck = currentStep;
                currentStep = stepToCheck.Next;

                if (stepToCheck is EndPreDeploymentScriptStep)
                {
                    pastPreDeployScript = true;
                    continue;
                }

                // Steps before the end of the pre-deployment script are never examined, and if the
                // plan has no such marker, nothing is examined at all.
                if (!pastPreDeployScript)
                {
                    continue;
                }

                if (stepToCheck is BeginPostDeploymentScriptStep)
                {
                    break;
                }
                DeploymentScriptDomStep currentScriptStep = stepToCheck as DeploymentScriptDomStep;

                TSqlObject source = null;

                if (currentScriptStep is CreateElementStep)
                {
                    source = ((CreateElementStep)currentScriptStep).SourceElement;
                }
                else if (currentScriptStep is AlterElementStep)
                {
                    source = ((AlterElementStep)currentScriptStep).SourceElement;
                }

                // A step is removed when the source object's full name, as
                // ObjectIdentifier.ToString renders it, exactly matches one of the argument lines.
                if (source != null && source.Name.HasName && arguments.Count > 0 && arguments.Contains(source.Name.ToString()))
                {
                    Remove(context.PlanHandle, currentScriptStep);
                }
                else
                {
                    // Runs only for steps that were kept and are ScriptDom steps; for any other
                    // step type the cast leaves this null.
                    if (currentScriptStep != null && !string.IsNullOrWhiteSpace(visitorLog))
                    {
                        DefaultIgnoreVisitor sqlVisitor = new DefaultIgnoreVisitor(visitorLog);
                        currentScriptStep.Script.Accept(sqlVisitor);
                    }
                }
            }
        }

    }

    public class DefaultIgnoreVisitor : TSqlConcreteFragmentVisitor
    {
        private string _tableName { get; set; }
        private string _visitorLog { get; set; }

        public DefaultIgnoreVisitor(string logPath)
        {
                _visitorLog = logPath;
        }

        public override void ExplicitVisit(DefaultConstraintDefinition node)
        {
            // add fake constraint name
            if (node.ConstraintIdentifier == null)
            {
                // Changes the step's script itself: an unnamed default constraint gets a name
                // built from a new GUID in N format.
                node.ConstraintIdentifier = new Identifier
                {
                    Value = $"DF_autonamed_{Guid.NewGuid().ToString("N")}"

                };
            }
        }

        public override void ExplicitVisit(AlterTableDropTableElementStatement node)
        {
            // Joins the identifier values, so schema dbo and table Orders become "dbo.Orders" for
            // later column-drop lines.
            _tableName = string.Join(".", node.SchemaObjectName.Identifiers.Select(identifier => identifier.Value));
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(AlterTableDropTableElement node)
        {
            if (node.TableElementType == TableElementType.Column)
            {
                // For example, this writes "-- alter table dbo.Orders drop column Qty".
                Log($"-- alter table {_tableName} drop column {node.Name.Value}");
            }
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(AlterTableRebuildStatement node)
        {
            // The child visitor starts with no table name of its own and writes to the same log
            // path.
            node.AcceptChildren(new DefaultIgnoreVisitor(_visitorLog));
            base.ExplicitVisit(node);
        }

        private void Log(string content)
        {
            // Appends one CRLF-terminated line per call, and creates the file if it is missing.
            File.AppendAllText(_visitorLog, $"{content}\r\n");
        }
    }
}
