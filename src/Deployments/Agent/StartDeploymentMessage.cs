/*
 * Builds the request that starts a deployment on an agent, taking a snapshot at construction of
 * everything the agent needs. The snapshot holds the license, runner config, the package
 * definition and its nested definitions, all custom and system variables, the start step and the
 * agent status. Streamable members travel through the base PrepareForSibling serialization, while
 * DeploymentId is added as a separate transfer entry. The variable and package repositories are
 * private in-memory copies that stream their dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuabeNix;
using QuabeNix.Agent;
using QuabeNix.Data;
using QuabeNix.License;
using QuabeNix.ZALVOTODeploy.Library;
using QuabeNix.ZALVOTODeploy.Packages;
using QuabeNix.Runner;
using QuabeNix.Serialization;
using QuabeNix.Variables;
using QuabeNix.Variables._System;

namespace QuabeNix.ZALVOTODeploy.Deployments.Agent
{
    [Streamable]
    public class StartDeploymentMessage : RequestMessage
    {
        [Streamable]
        public string PackageName { get; }

        /// <summary>
        /// Takes the id and host from the runner. Package may be null, in which case PackageName,
        /// LibraryVersionId and PackageDefinitions stay null.
        /// </summary>
        internal StartDeploymentMessage(RunningDeploymentOnBackgroundService runner)
            : base(runner.Id, runner.Config.ResolvedHostName)
        {
            // The cast requires the current license to be an AAProductLicense; any other type
            // throws InvalidCastException.
            License = ((AAProductLicense)ProductLicense.Current).License;
            Package = runner.Package;
            Config = runner.Config;
            PackageDefinition = runner.PackageDefinition;
            PackageName = runner.Package?.Path;
            LibraryVersionId = runner.Package?.LibraryPackageVersionId;
            StartAtStepId = runner.StartAtStepId;
            // Both repositories read every variable from their servers now, so changes made after
            // construction are not sent.
            CustomVariables = new CustomVariableRepository();
            SystemVariables = new SystemVariableRepository();
            AgentStatus = runner.AgentStatus;

            // PackageDefinition must be non-null whenever Package is set, since gathering the
            // nested definitions reads its steps.
            if (runner.Package != null)
                PackageDefinitions = new NestedPackageDefinitions(PackageDefinitionDataManager.Current, runner.PackageDefinition);

            DeploymentId = runner.DeploymentId;
        }

        /// <summary>
        /// Copy constructor for derived messages. It copies the streamed settings and shares the
        /// same repository instances with the source.
        /// </summary>
        protected StartDeploymentMessage(StartDeploymentMessage source) : base(source)
        {
            Config = source.Config;
            PackageDefinition = source.PackageDefinition;
            StartAtStepId = source.StartAtStepId;
            CustomVariables = source.CustomVariables;
            SystemVariables = source.SystemVariables;
            PackageDefinitions = source.PackageDefinitions;
            License = source.License;
            AgentStatus = source.AgentStatus;
        }

        [UsedImplicitly]
        protected StartDeploymentMessage() {}

        [Streamable]
        public AgentStatus AgentStatus { get; }

        [Streamable]
        public RunnerConfig Config { get; }

        [Streamable]
        public ICustomVariableProtocol CustomVariables { get; }

        /// <summary>
        /// Not marked Streamable, so it reaches the agent only through the extra DeploymentId entry
        /// added in PrepareForSibling.
        /// </summary>
        public DeploymentId DeploymentId { get; }

        [Streamable, CanBeNull]
        public LibraryPackageVersionId LibraryVersionId { get; }

        [Streamable]
        public AALicense License { get; }

        [CanBeNull]
        private Package Package { get; }

        [Streamable, CanBeNull]
        public PackageDefinition PackageDefinition { get; }

        [Streamable]
        public IPackageDefinitionRepository PackageDefinitions { get; }

        [Streamable]
        public PackageStepId StartAtStepId { get; }

        [Streamable]
        public ISystemVariableProtocol SystemVariables { get; }

        public override Transfer PrepareForSibling(Streamer streamer)
        {
            var message = base.PrepareForSibling(streamer);
            message.Add("DeploymentId", DeploymentId);
            return message;
        }

        /// <summary>
        /// Snapshot of all custom variables keyed by Id; ToDictionary throws ArgumentException if
        /// the server returns a duplicate Id. The private reader constructor reads back the
        /// dictionary that StreamObject writes.
        /// </summary>
        [Streamable]
        private sealed class CustomVariableRepository : ICustomVariableProtocol
        {
            public INotifySubscriber<InstanceChangedEventArgs<CustomVariable, CustomVariableId>> Changed { get; } = new NotifyPublisher<InstanceChangedEventArgs<CustomVariable, CustomVariableId>>();
            public INotifySubscriber<CustomVariable> Inserted { get; } = new NotifyPublisher<CustomVariable>();
            public INotifySubscriber<CustomVariable> Updated { get; } = new NotifyPublisher<CustomVariable>();
            public INotifySubscriber<CustomVariableId> Deleted { get; } = new NotifyPublisher<CustomVariableId>();

            private readonly Dictionary<CustomVariableId, CustomVariable> AllVariables;

            public CustomVariableRepository() => AllVariables = CustomVariableServer.Current.OpenAll().ToDictionary(item => item.Id);

            [UsedImplicitly]
            private CustomVariableRepository(IStreamableReader reader) => AllVariables = reader.Read<Dictionary<CustomVariableId, CustomVariable>>();

            public CustomVariable Open(CustomVariableId id) => AllVariables.GetValue(id);

            public IEnumerable<CustomVariable> OpenAll() => AllVariables.Values;

            void IStreamable.StreamObject(IStreamableWriter writer) => writer.Write(AllVariables);
        }

        /// <summary>
        /// Holds the definitions reachable through the NestedPackageStep steps of the root, found
        /// depth-first; the root itself is not stored. For example, if root A nests B and C, and B
        /// nests C, Packages ends as {B, C}. C is opened from the source only once, because the
        /// ContainsKey check skips it the second time.
        /// </summary>
        [Streamable]
        private sealed class NestedPackageDefinitions : IPackageDefinitionRepository
        {
            [Streamable]
            private Dictionary<PackageDefinitionId,PackageDefinition> Packages { get; } = new Dictionary<PackageDefinitionId,PackageDefinition>();

            [UsedImplicitly]
            private NestedPackageDefinitions() { }

            public NestedPackageDefinitions(IPackageDefinitionRepository source, PackageDefinition root)
            {
                AddNestedPackages(source, root);
            }

            /// <summary>
            /// Only definitions gathered at construction can be opened. Any other id throws
            /// ArgumentOutOfRangeException, and GetRunAs does the same.
            /// </summary>
            public PackageDefinition Open(PackageDefinitionId id)
            {
                if (Packages.TryGetValue(id, out var result))
                    return result;

                throw new ArgumentOutOfRangeException(nameof(id));
            }

            public RunAsUser? GetRunAs(PackageDefinitionId id)
            {
                if (Packages.TryGetValue(id, out var result))
                    return result.RunAs;

                throw new ArgumentOutOfRangeException(nameof(id));
            }

            private void AddNestedPackage(IPackageDefinitionRepository source, PackageDefinitionId id)
            {
                // A nested step without a target id throws ArgumentNullException.
                if (id == null)
                    throw new ArgumentNullException(nameof(id));

                if (Packages.ContainsKey(id))
                    return;

                // The definition is stored before its own steps are walked, so a cycle back to it
                // returns at the ContainsKey check instead of recursing forever.
                var package = Packages[id] = source.Open(id);
                AddNestedPackages(source, package);
            }

            private void AddNestedPackages(IPackageDefinitionRepository source, PackageDefinition package)
            {
                foreach (var nested in package.Steps.OfType<NestedPackageStep>())
                {
                    AddNestedPackage(source, nested.TargetPackageDefinitionId);
                }
            }
        }

        /// <summary>
        /// Snapshot of all system variables, streamed the same way as CustomVariableRepository
        /// through its reader constructor and StreamObject.
        /// </summary>
        private sealed class SystemVariableRepository : ISystemVariableProtocol
        {
            public INotifySubscriber<InstanceChangedEventArgs<SystemVariable, SystemVariableId>> Changed { get; } = new NotifyPublisher<InstanceChangedEventArgs<SystemVariable, SystemVariableId>>();
            public INotifySubscriber<SystemVariable> Inserted { get; } = new NotifyPublisher<SystemVariable>();
            public INotifySubscriber<SystemVariable> Updated { get; } = new NotifyPublisher<SystemVariable>();
            public INotifySubscriber<SystemVariableId> Deleted { get; } = new NotifyPublisher<SystemVariableId>();

            private readonly Dictionary<SystemVariableId, SystemVariable> AllVariables;

            public SystemVariableRepository() => AllVariables = SystemVariableServer.Current.OpenAll().ToDictionary(item => item.Id);

            [UsedImplicitly]
            private SystemVariableRepository(IStreamableReader reader) => AllVariables = reader.Read<Dictionary<SystemVariableId, SystemVariable>>();

            void IStreamable.StreamObject(IStreamableWriter writer) => writer.Write(AllVariables);

            public SystemVariable Open(SystemVariableId id) => AllVariables.GetValue(id);

            public IEnumerable<SystemVariable> OpenAll() => AllVariables.Values;
        }
    }
}
