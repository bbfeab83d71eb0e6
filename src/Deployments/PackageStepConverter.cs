using QuabeNix.ZALVOTODeploy.Packages;
using QuabeNix.Runner;
using System.Collections.Generic;

namespace QuabeNix.ZALVOTODeploy.Deployments
{
	public class PackageStepConverter : IPackageStepService
	{
		public IEnumerable<IStep> Convert(
			IEnumerable<IConvertiblePackageStep> convertiblePackageSteps,
			PackageStepId startAtStepId
		)
		{
			// Steps are emitted depth first, each parent before its nested steps.
			var steps = new List<IStep>();
			// Stays true until the start step is reached; every leaf before it gets a skip
			// condition.
			var skipSteps = true;

			void ConvertRecursive(IEnumerable<IConvertiblePackageStep> packageSteps, INestingStep parentStep = null)
			{
				if (packageSteps == null)
				{
					return;
				}
				foreach (var convertiblePackageStep in packageSteps)
				{
					var step = convertiblePackageStep.GetRunnerStep();
					step.NestedStepContainer = parentStep;
					steps.Add(step);
					if (convertiblePackageStep is NestedPackageStep nestedPackageStep)
					{
						// A container reached while skipping lies before the start step or holds
						// it, so its conditions are cleared to keep them from bypassing the step
						// the run should start from.
						if (skipSteps && startAtStepId != null)
						{
							nestedPackageStep.Conditions.Clear();
						}
						ConvertRecursive(nestedPackageStep.GetNestedSteps(), (INestingStep)step);
					}
					else if (skipSteps)
					{
						// A null start id ends skipping at the first leaf, so nothing is skipped.
						if (startAtStepId == null || startAtStepId == convertiblePackageStep.Id)
						{
							skipSteps = false;
						}
						else
						{
							convertiblePackageStep.AddRuntimeCondition(new SkipStepCondition());
						}
					}
				}
			}
			ConvertRecursive(convertiblePackageSteps);

			return steps;
		}
	}
}
