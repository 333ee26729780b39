/*
 * Builds and caches one Ressources object per thread name and, through reflection, reads text and
 * an object from assembly data. Every member name and type name it looks up comes from strings
 * decrypted by LicenseCryptography.DecryptBase when an instance is created. CRTextRessource reads
 * a non-public property of this class by reflection, runs its value through LicenseCryptography.ef
 * and picks characters out of the resulting bytes. CrtImg creates an object of a reflected type
 * from a resource stream and caches it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using Storage.CrmDataProvider.Licensing;

namespace Core.Licensing {

    public class Ressources {

        private object crtImg;

        private string resStr1 = LicenseCryptography.DecryptBase(L.l);
        private string resStrMb = LicenseCryptography.DecryptBase(E.E);
        private string resStrIbm = LicenseCryptography.DecryptBase(I.i);
        private string resStrIbmSrc = LicenseCryptography.DecryptBase(Y.Y);
        private string resStrIMb = LicenseCryptography.DecryptBase(i.i);

        private Assembly self = Assembly.GetExecutingAssembly();

        private Type selfT = typeof(Ressources);

        private static readonly object padlock = new object();

        private static Dictionary<string, Ressources> knownInstances = new Dictionary<string, Ressources>();

        public Ressources() { }

        /// <summary>
        /// Instances are keyed by the current thread's name under padlock, so threads that share a
        /// name share one instance and its cached CrtImg.
        /// </summary>
        public static Ressources Instance {

            get {

                lock (padlock) {

                    if (!knownInstances.ContainsKey(System.Threading.Thread.CurrentThread.Name)) {

                        knownInstances.Add(System.Threading.Thread.CurrentThread.Name, new Ressources());
                    }

                    return knownInstances[System.Threading.Thread.CurrentThread.Name];
                }
            }
        }

        public string CRTextRessource {

            get {

                return _crtRes;
            }
        }

        private string _crtRes {

            get {

                byte[] b1 = LicenseCryptography.ef(SelfRefP.GetValue(this, null));

                string rcrr = string.Empty;

                int lp = 4;

                // Reads every fourth byte starting at index 4, 62 in total: p = 0 reads b1[4] and
                // p = 61 reads b1[248], so b1 needs at least 249 bytes.
                for (int p = 0; p < 62; p++) {

                    rcrr += (char)b1[lp];

                    lp += 4;
                }

                return rcrr;
            }
        }

        private MethodInfo SelfRef { get { return self.GetType().GetMethod(resStrMb, BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(string) }, null); } }

        private PropertyInfo SelfRefP { get { return selfT.GetProperty(resStrIMb, BindingFlags.NonPublic | BindingFlags.Instance); } }

        private object CrtImg {

            get {
                if (crtImg == null) {
                    try {

                        // The stream comes from invoking a public instance method that takes one
                        // string, found on the runtime type of the executing assembly object; any
                        // exception in this path falls back to loadBasic, which reads the manifest
                        // resource stream directly.
                        crtImg = Activator.CreateInstance(
                            Type.GetType(resStrIbm + p.p + resStrIbmSrc),
                            (Stream)SelfRef.Invoke(self, new object[] { resStr1 }));

                    } catch {

                        crtImg = loadBasic();
                    }
                }

                return crtImg;
            }
        }

        private object loadBasic() {

            return Activator.CreateInstance(Type.GetType(resStrIbm + p.p + resStrIbmSrc), self.GetManifestResourceStream(resStr1));
        }
    }
}
