/*
 * Reads the Material Design theme from the running application's resources, lets a caller edit it,
 * and writes it back. ModifyTheme is that get-edit-set sequence, and the edit takes effect when
 * SetTheme stores the theme again.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using MaterialDesignThemes.Wpf;

namespace JalleLix
{
    [SuppressMessage("ReSharper", "VirtualMemberCallInConstructor")]
    internal class PaletteHelper
    {
        public virtual ITheme GetTheme()
        {
            // Both accessors throw when no WPF Application exists, since the theme lives in its
            // resource dictionary.
            if (System.Windows.Application.Current == null)
                throw new InvalidOperationException("Cannot get theme outside of a WPF application. Use ResourceDictionaryExtensions.GetTheme on the appropriate resource dictionary instead.");

            return System.Windows.Application.Current.Resources.GetTheme();
        }

        public virtual void SetTheme(ITheme theme)
        {
            if (theme == null) throw new ArgumentNullException("theme");
            if (System.Windows.Application.Current == null)
                throw new InvalidOperationException("Cannot set theme outside of a WPF application. Use ResourceDictionaryExtensions.SetTheme on the appropriate resource dictionary instead.");

            System.Windows.Application.Current.Resources.SetTheme(theme);
        }

        public static void ModifyTheme(Action<ITheme> modificationAction)
        {
            var paletteHelper = new PaletteHelper();

            var theme = paletteHelper.GetTheme();

            // A null action skips the edit, but the unchanged theme is still written back.
            modificationAction?.Invoke(theme);

            paletteHelper.SetTheme(theme);
        }
    }
}
