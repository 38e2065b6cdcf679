/*
 * Wraps a synchronous TIA Portal validation call in Task.Run so callers can await it, and turns
 * every outcome into an anonymous object instead of throwing. A null project or a missing
 * validation service ends the run early. Otherwise the state and issue count are read once and
 * turned into a message whose wording depends on whether the state is Errorless, Information or
 * anything else. Exceptions from the call are caught and formatted into the Error field.
 */
using System;
using System.Threading.Tasks;
using Siemens.Engineering;
using FunctionChartExport;

namespace HmiExport
{
    /// <summary>
    /// Runs the project's own TIA Portal check (ValidateAndRepairService.ValidateAndRepair
    /// with no repair applied) and reports the issue count plus TIA Portal's
    /// validation state.
    /// </summary>
    public class ProjectValidator
    {
        /// <summary>
        /// Validates <paramref name="project"/> with TIA Portal's own service.
        /// Returned object: Success, ValidationState (the
        /// Siemens.Engineering.ValidationResultState name), Issues (count),
        /// NeedsRepairs (ValidationState == Information), ElapsedMs and Message,
        /// or Success = false with Error.
        /// </summary>
        public Task<object> ValidateProjectAsync(Project project)
        {
            // The explicit Func<object> cast lets each branch return a different anonymous type,
            // all typed as object.
            return Task.Run((Func<object>)(() =>
           {
               if (project == null)
               {
                   return new { Success = false, Error = "No project selected" };
               }

               // A null service is reported as a failure instead of being dereferenced.
               var validator = project.GetService<ValidateAndRepairService>();
               if (validator == null)
               {
                   return new
                   {
                       Success = false,
                       Error = "This TIA Portal offers no project validation (ValidateAndRepairService)"
                   };
               }

               // Timing starts only here, so ElapsedMs covers the validation call and message
               // building but not the earlier null checks.
               var started = DateTime.UtcNow;
               try
               {
                   // Passing None for both modes requests validation only, with no repair mode and
                   // no save mode.
                   var result = validator.ValidateAndRepair(
                       ValidateAndRepairMode.None,
                       ProjectSaveMode.None);

                   var state = result.ValidationState;
                   var issues = result.ValidationIssueCount;

                   string message;
                   switch (state)
                   {
                       case ValidationResultState.Errorless:
                           message = "Project '" + project.Name + "' validated: no issues found.";
                           break;
                       case ValidationResultState.Information:
                           message = "Project '" + project.Name + "': " + issues + " issue(s) found that TIA Portal can "
                               + "repair - in TIA Portal: Project > Validate and Repair... (it saves a "
                               + "backup copy of the project first).";
                           break;
                       // Any state other than Errorless or Information lands here and is described
                       // as not repairable by TIA Portal.
                       default:
                           message = "Project '" + project.Name + "': " + issues + " issue(s) found that TIA Portal "
                               + "cannot repair by itself - in TIA Portal: Project > Validate and "
                               + "Repair... shows them and leads to Siemens support.";
                           break;
                   }

                   return new
                   {
                       Success = true,
                       ValidationState = state.ToString(),
                       Issues = issues,
                       NeedsRepairs = state == ValidationResultState.Information,
                       ElapsedMs = (long)(DateTime.UtcNow - started).TotalMilliseconds,
                       Message = message
                   };
               }
               catch (Exception ex)
               {
                   // This failure object has no ElapsedMs or Issues, so callers must check Success
                   // before reading those fields.
                   return new
                   {
                       Success = false,
                       Error = ExceptionFormatter.Format(ex)
                   };
               }
           }));
        }
    }
}
