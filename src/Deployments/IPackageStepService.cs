/*
 * Contract for converting convertible package steps into IStep objects, optionally from a given
 * step id; either input may be null.
 */
using System.Collections.Generic;
using QuabeNix.ZALVOTODeploy.Packages;
using QuabeNix.Runner;
using Microsoft.CodeAnalysis;

namespace QuabeNix.ZALVOTODeploy.Deployments
{
	public interface IPackageStepService
	{
		[NotNull]
		IEnumerable<IStep> Convert([CanBeNull] IEnumerable<IConvertiblePackageStep> convertiblePackageSteps, [CanBeNull] PackageStepId startAtStepId);
	}
}
