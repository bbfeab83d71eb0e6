/*
 * Defines separate id classes over TypedId for deployments, deployment computers and computer
 * steps, so one kind of id cannot be passed where another is expected.
 */
using System;
using QuabeNix.Data;

namespace QuabeNix.ZALVOTODeploy.Deployments
{
	[Serializable]
	public sealed class DeploymentId : TypedId
	{
		public DeploymentId(int value) : base(value)
		{
		}
	}

	[Serializable]
	public sealed class DeploymentComputerId : TypedId
	{
		public DeploymentComputerId(int value) : base(value)
		{
		}
	}

	[Serializable]
	public sealed class DeploymentComputerStepId : TypedId
	{
		public DeploymentComputerStepId(int value) : base(value)
		{
		}
	}
}
