using System;

namespace QuabeNix.ZALVOTODeploy
{
	public interface ITargetComputer
	{
		string Name { get; }
	}

	// Equal by host name without case, so schedule targets intersect with online computers.
	public sealed class TargetComputer : ITargetComputer
	{
		public TargetComputer(string hostName)
		{
			Name = hostName ?? throw new ArgumentNullException(nameof(hostName));
		}

		public string Name { get; }

		public override bool Equals(object obj) => obj is TargetComputer other && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
		public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
	}
}
