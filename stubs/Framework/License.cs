// Stand-in for the product licence: Free, unless a licence object is loaded in memory (the agent, or a test).
using System;
using QuabeNix.Data;
using QuabeNix.Serialization;

namespace QuabeNix.License
{
	public enum AALicenseMode
	{
		Free,
		Enterprise,
		Backup
	}

	[Streamable]
	public sealed class AALicense
	{
		[Streamable] public Guid Id { get; set; }
		[Streamable] public Guid CustomerId { get; set; }
		[Streamable] public string Email { get; set; }
		[Streamable] public bool IsValid { get; set; }
		[Streamable] public bool IsEnterprise { get; set; }
		[Streamable] public bool IsTrial { get; set; }
		[Streamable] public DateTime? Expires { get; set; }
		// The licence kept while a trial runs; an expired trial with one is in Backup mode.
		[Streamable] public AALicense BackedUp { get; set; }
	}

	public interface ILicenseInfoService
	{
		AALicenseMode Mode { get; }
	}

	public class ProductLicense : ILicenseInfoService
	{
		private static readonly string[] ChangedProperties = { nameof(License), nameof(Mode), nameof(IsFreeMode), nameof(IsEnterpriseMode) };

		protected ProductLicense()
		{
		}

		public static ProductLicense Current { get; } = new AAProductLicense();

		public PropertyChangedPublisher PropertyChanged { get; } = new PropertyChangedPublisher();
		public AALicense License { get; private set; }
		public string Email => License?.Email;
		public bool IsTrial => License?.IsTrial == true;
		public bool IsExpired => License?.Expires < DateTime.Now;

		public AALicenseMode Mode
		{
			get
			{
				if (License == null || !License.IsValid)
				{
					return AALicenseMode.Free;
				}
				if (IsExpired)
				{
					return IsTrial && License.BackedUp != null ? AALicenseMode.Backup : AALicenseMode.Free;
				}
				return License.IsEnterprise ? AALicenseMode.Enterprise : AALicenseMode.Free;
			}
		}

		public bool IsFreeMode => Mode == AALicenseMode.Free;
		public bool IsNotFreeMode => !IsFreeMode;
		public bool IsEnterpriseMode => Mode == AALicenseMode.Enterprise;
		public bool IsNotEnterpriseMode => !IsEnterpriseMode;

		public AALicense GetBackedUpLicense() => License?.BackedUp ?? new AALicense();

		public void RestoreLicense() => LoadLicenseInMemory(GetBackedUpLicense());

		public void LoadLicenseInMemory(AALicense license)
		{
			License = license;
			foreach (string name in ChangedProperties)
			{
				PropertyChanged.Publish(this, name);
			}
		}
	}

	public sealed class AAProductLicense : ProductLicense
	{
		internal AAProductLicense()
		{
		}

		public static readonly SettingProperty IsEnterpriseModeProperty = new SettingProperty(nameof(IsEnterpriseMode));
	}
}
