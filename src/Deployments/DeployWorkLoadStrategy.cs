/*
 * Fills a target's work with the timeout, conditions and runner steps of the package definition
 * named in the arguments, and chooses how much to load by license mode.
 */
using System.Linq;
using QuabeNix.License;
using QuabeNix.ZALVOTODeploy.Packages;
using QuabeNix.Runner;

namespace QuabeNix.ZALVOTODeploy.Deployments
{
	public class DeployWorkLoadStrategy : TargetWorkLoadStrategy<DeployWorkLoadStrategy.Arguments>
	{
		private readonly IPackageDefinitionRepository _packageDefinitionRepository;
		private readonly IPackageStepService _packageStepService;

		public DeployWorkLoadStrategy(
			License.ILicenseInfoService licenseInfoService,
			ITargetHostNameService targetHostNameService,
			IPackageDefinitionRepository packageDefinitionRepository,
			IPackageStepService packageStepService)
			: base(licenseInfoService, targetHostNameService)
		{
			_packageDefinitionRepository = packageDefinitionRepository ?? throw new System.ArgumentNullException("packageDefinitionRepository");
			_packageStepService = packageStepService ?? throw new System.ArgumentNullException("packageStepService");
		}

		protected override void LoadConditionsAndSteps(
			[NotNull] Arguments loadArguments,
			AALicenseMode licenseMode,
			ITargetWork targetWork)
		{
			// Repeats the Arguments constructor's null check; an id that matches no definition
			// fails at the lookup below instead.
			if (loadArguments.PackageDefinitionId == null)
			{
				throw new System.ArgumentException("PackageDefinitionId is missing.", nameof(loadArguments));
			}

			var packageDefinition = _packageDefinitionRepository.Open(loadArguments.PackageDefinitionId);
			if (packageDefinition == null)
			{
				throw new System.ArgumentException("Failed to find package definition by id.", nameof(loadArguments));
			}

			// The timeout is copied before the switch, so both supported license modes get it.
			targetWork.ActualTimeout = packageDefinition.ActualTimeout;
			switch (licenseMode)
			{
				// Free mode loads no conditions and only the first InstallStep, ignoring
				// StartStepId and every other step type.
				case AALicenseMode.Free:
					targetWork.Steps.AddRange(
						packageDefinition.Steps
							.OfType<InstallStep>()
							.Select(s => new InstallRunnerStep(s))
							.Take(1)
					);
					break;
				// Enterprise mode loads every condition's tester and passes all steps, together
				// with StartStepId, to the step service, which decides where the run begins.
				case AALicenseMode.Enterprise:
					targetWork.Conditions.AddRange(packageDefinition.Conditions.Select(c => c.ConditionTester));
					targetWork.Steps.AddRange(_packageStepService.Convert(packageDefinition.Steps, loadArguments.StartStepId));
					break;
				default:
					// Any other license mode value stops loading here instead of producing work
					// with no steps.
					throw new System.ArgumentOutOfRangeException(nameof(licenseMode), licenseMode, $"License mode {licenseMode} has not been accounted for.");
			}
		}

		public class Arguments : IWorkLoadArguments
		{
			/// <summary>
			/// Only the definition id is required; StartStepId and hostName may be null, and a null
			/// StartStepId means Enterprise conversion skips nothing.
			/// </summary>
			public Arguments([NotNull] Packages.PackageDefinitionId packageDefinitionId, Packages.PackageStepId startStepId, string hostName)
			{
				PackageDefinitionId = packageDefinitionId ?? throw new System.ArgumentNullException(nameof(packageDefinitionId));
				StartStepId = startStepId;
				HostName = hostName;
			}

			[NotNull]
			public Packages.PackageDefinitionId PackageDefinitionId { get; }
			public Packages.PackageStepId StartStepId { get; }
			public string HostName { get; }
		}
	}
}
