/*
 * Exposes one shared integer setting, read-only, to consumers of this library.
 */
namespace talnoVik.Common
{
    public interface ICommonSettingsProvider
    {
        int UnObfuscatedCharacterLength { get; }
    }
}
