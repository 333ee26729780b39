/*
 * Holds a set of strings decrypted once from resources and uses reflection on the executing
 * assembly to build an object from an embedded resource stream. The static constructor fills every
 * field before any member is used, and a failure while building that object is swallowed, leaving
 * it null. CRTextRessource reads a non-public static property by its decrypted name and turns the
 * property's key bytes into a fixed-length string.
 */
using System;
using System.Reflection;
using Storage.CrmDataProvider.Licensing;

namespace Core.Licensing.Ressources
{
public class Instance
{
    static Instance()
    {
        resStr1 = LicenseCryptography.DecryptBase(StringResources.GetString(-1797609884));
        resStrMb = LicenseCryptography.DecryptBase(StringResources.GetString(-1797609909));
        resStrIbm = LicenseCryptography.DecryptBase(StringResources.GetString(-1797609962));
        resStrPdr = LicenseCryptography.DecryptBase(StringResources.GetString(-1797609755));
        resStrIbmSrc = LicenseCryptography.DecryptBase(StringResources.GetString(-1797609764));
        resStrIMb = LicenseCryptography.DecryptBase(StringResources.GetString(-1797609641));
        self = Assembly.GetExecutingAssembly();
        selfT = typeof(Instance);
        sdf = null;
        try
        {
            // Any exception is ignored here, so sdf stays null and CrtImg builds the object again
            // on demand.
            sdf = Img;
        }
        catch { }
    }

#pragma warning disable CA1416
    static PropertyInfo SelfRefP => selfT.GetProperty(resStrIMb
        , BindingFlags.Static | BindingFlags.NonPublic);
#pragma warning restore CA1416

    /// <summary>
    /// Looked up on the runtime type of the Assembly object, not on Instance: a public instance
    /// method taking one string.
    /// </summary>
    static MethodInfo SelfRef => self.GetType().GetMethod(resStrMb,
        BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(String) }, null);

    /// <summary>
    /// Creates an instance of the type named by resStrIbm, passing the manifest resource stream
    /// named by resStr1 as constructor argument.
    /// </summary>
    static object Img => Activator.CreateInstance(Type.GetType(resStrIbm), self.GetManifestResourceStream(resStr1));

    /// <summary>
    /// Returns the object cached by the static constructor, or builds a new one when that failed.
    /// </summary>
    static object CrtImg => sdf ?? Img;

    public static string CRTextRessource => _crtRes;

    static string _crtRes
    {
        get
        {
            var ff = SelfRefP.GetValue(null, null);
            var fd = LicenseCryptography.GetKeyBytes(ff);
            var gg = string.Empty;
            int ix = 4;
            // Takes 62 bytes at indices 4, 8, 12 … 248 and casts each straight to a char, so the
            // key bytes need at least 249 entries or indexing throws.
            for (int bg = 0; bg < 62; bg++)
            {
                gg += ((char)fd[ix]).ToString();
                ix += 4;
            }
            return gg;
        }
    }

    static string resStr1, resStrMb, resStrIbm, resStrPdr, resStrIbmSrc, resStrIMb;
    static Assembly self;
    static Type selfT;
    static object sdf;
    public static string PdrResource => resStrPdr;
}
}
