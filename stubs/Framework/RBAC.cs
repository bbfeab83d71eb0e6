// Stand-in for the role-based access control integration contract.
namespace QuabeNix.RBAC
{
	public interface IRBACStateIntegrationRequestService
	{
	}
}
