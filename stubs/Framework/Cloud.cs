// Stand-in for the vendor cloud client; the subscription stand-in's download links need no preparation.
using System.Net;

namespace QuabeNix.Cloud
{
	public interface IPublicZALVOTOCloud
	{
		void PrepareClient(WebClient client);
	}

	public sealed class PublicZALVOTOCloud : IPublicZALVOTOCloud
	{
		public void PrepareClient(WebClient client) => client.Headers[HttpRequestHeader.UserAgent] = "ZALVOTO Deploy";
	}
}
