using System;

namespace QuabeNix.ZALVOTODeploy
{
	public interface ITargetComputer
	{
		string Name { get; }
	}

	// Equal by host name without case, so schedule targets intersect with online computers.
	public sealed class TargetComputer : ITargetComputer, IEquatable<TargetComputer>
	{
		public TargetComputer(string hostName)
		{
			Name = hostName ?? throw new ArgumentNullException(nameof(hostName));
		}

		public string Name { get; }

		public bool Equals(TargetComputer other) => other != null && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
		public override bool Equals(object obj) => Equals(obj as TargetComputer);
		public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
		public override string ToString() => Name;
	}
}
