// Stand-in for the framework's feature flags, kept in the Settings table.
using QuabeNix.Data;

namespace QuabeNix.Preferences
{
	public sealed class FeatureFlag : SettingsBase<FeatureFlag>
	{
		public bool UseLegacySmbAuth { get => Get(false); set => Set(value); }
	}
}
