using Kz.BelvaTro.CPWrapper;

namespace Kz.BelvaTro.Crypto
{
    /// <summary>
    /// A key container opened by its profile, with every key it holds. Each key has its own
    /// provider context.
    /// </summary>
    public class TumarProfile
    {
        public string profile_name;
        public string profile_pass;
        public AsymmetricCipherKeyPair[] keys;
        public int key_count;

        /// <param name="path">Path of the container file</param>
        /// <param name="pass">Container password</param>
        /// <param name="type">Key spec to read (AT_KEYEXCHANGE or AT_SIGNATURE), 0 for every key</param>
        public TumarProfile(string path, string pass, int type)
        {
            profile_pass = pass;
            CpTumar.NewProfileFromPath(path, pass, ref profile_name);
            ReadKeys(type);
        }

        public TumarProfile(byte[] blob, bool isPfx, string pass)
        {
            profile_pass = pass;
            CpTumar.NewProfileFromBlob(blob, isPfx ? 1 : 0, pass, ref profile_name);
            ReadKeys(0);
        }

        private void ReadKeys(int type)
        {
            if (string.IsNullOrEmpty(profile_name))
            {
                throw new Exception("Profile error - " + CpTumar.GetLastErrorCSP(IntPtr.Zero));
            }
            string profileUrl = "";
            int error = CpTumar.ConvertProfileToUrl(profile_name, profile_pass, "", ref profileUrl);
            if (error != 0)
            {
                throw new Exception("Profile error - " + error);
            }

            var found = new List<AsymmetricCipherKeyPair>();
            foreach (uint keySpec in new[] { CpTumar.AT_SIGNATURE, CpTumar.AT_KEYEXCHANGE })
            {
                if (type != 0 && type != keySpec)
                    continue;
                CpTumar.CPAcquireContext(out IntPtr hProv, profileUrl, 0);
                if (CpTumar.CPGetUserKey(hProv, keySpec, out IntPtr hKey))
                {
                    found.Add(new AsymmetricCipherKeyPair(hProv, hKey, profile_name, profile_pass));
                }
                else
                {
                    CpTumar.CPReleaseContext(hProv, 0);
                }
            }
            keys = found.ToArray();
            key_count = keys.Length;
        }
    }
}
