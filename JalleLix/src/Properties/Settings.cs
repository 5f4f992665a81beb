/*
 * Holds the UI's persisted options as typed properties over the string-keyed store of
 * ApplicationSettingsBase. Each key is the property's own name through nameof, so renaming a
 * property changes the key it is stored under. User-scoped values start from their
 * DefaultSettingValue text, which the base class converts to the property's type. They reach the
 * per-user file only when Save is called on Default. The two application-scoped values are
 * read-only and come from the application's configuration.
 */
using System.Configuration;

namespace JalleLix.Properties
{
    /// <summary>
    /// The UI's user settings: the theme, the ink options, the mirror option and the licence links.
    /// They are saved with the program's user settings.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized returns a wrapper whose members are synchronized. Default hands out that
        /// one instance everywhere, so every reader sees the same values, including changes not yet
        /// saved.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool UpdateSettings { get => (bool)this[nameof(UpdateSettings)]; set => this[nameof(UpdateSettings)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ThemeDark { get => (bool)this[nameof(ThemeDark)]; set => this[nameof(ThemeDark)] = value; }

        [UserScopedSetting, DefaultSettingValue("Red")]
        public string InkDrawingAttributeColor { get => (string)this[nameof(InkDrawingAttributeColor)]; set => this[nameof(InkDrawingAttributeColor)] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool InkDrawingAttributeFitToCurve { get => (bool)this[nameof(InkDrawingAttributeFitToCurve)]; set => this[nameof(InkDrawingAttributeFitToCurve)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool InkDrawingAttributeIgnorePressure { get => (bool)this[nameof(InkDrawingAttributeIgnorePressure)]; set => this[nameof(InkDrawingAttributeIgnorePressure)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool InkDrawingAttributeIsHighlighter { get => (bool)this[nameof(InkDrawingAttributeIsHighlighter)]; set => this[nameof(InkDrawingAttributeIsHighlighter)] = value; }

        /// <summary>
        /// The default text "4" is converted to a double, so the ink size starts at 4.0.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("4")]
        public double InkDrawingAttributeSize { get => (double)this[nameof(InkDrawingAttributeSize)]; set => this[nameof(InkDrawingAttributeSize)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool InkDrawingAttributeStylusTip { get => (bool)this[nameof(InkDrawingAttributeStylusTip)]; set => this[nameof(InkDrawingAttributeStylusTip)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool InkDrawingPen { get => (bool)this[nameof(InkDrawingPen)]; set => this[nameof(InkDrawingPen)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool OptionImageMirror { get => (bool)this[nameof(OptionImageMirror)]; set => this[nameof(OptionImageMirror)] = value; }

        /// <summary>
        /// Application-scoped settings have no setter. Their value comes from the application's
        /// configuration file, or from this default when the file has none.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("https://www.vendor.example/seldaviocam/purchase")]
        public string LicencePurchaseURL => (string)this[nameof(LicencePurchaseURL)];

        [ApplicationScopedSetting, DefaultSettingValue("support@vendor.example")]
        public string EmailSupport => (string)this[nameof(EmailSupport)];
    }
}
