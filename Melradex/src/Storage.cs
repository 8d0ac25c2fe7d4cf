using System;
using System.IO;
using System.IO.IsolatedStorage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

namespace Melradex
{
    /// <summary>The game's save: one file in the user's isolated storage. Thread-safe.</summary>
    public static class Storage
    {
        static readonly object fileLock = new object();
        static IsolatedStorageFile store;
        static string fileName;

        public static IsolatedStorageFile GetUserStore { set { store = value; } }

        public static void Initialize(string name)
        {
            fileName = name;
        }

        /// <summary>
        /// The saved bytes, in an array of at least expectedLength; bytesRead is the file's length,
        /// 0 when there is no save yet.
        /// </summary>
        public static byte[] Load(int expectedLength, out int bytesRead)
        {
            lock (fileLock)
            {
                byte[] data = new byte[0];
                if (store.FileExists(fileName))
                    using (IsolatedStorageFileStream stream = store.OpenFile(fileName, FileMode.Open, FileAccess.Read))
                    using (MemoryStream memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        data = memory.ToArray();
                    }
                bytesRead = data.Length;
                if (data.Length < expectedLength)
                    Array.Resize(ref data, expectedLength);
                return data;
            }
        }

        public static void Save(byte[] data)
        {
            lock (fileLock)
                using (IsolatedStorageFileStream stream = store.OpenFile(fileName, FileMode.Create, FileAccess.Write))
                    stream.Write(data, 0, data.Length);
        }
    }

    /// <summary>
    /// Trial and account checks, from the Guide and the privileges of the gamer signed in on a
    /// pad. A pad with no signed-in gamer has no privileges.
    /// </summary>
    public static class Trial
    {
        public static bool IsTrial { get { return Guide.IsTrialMode; } }

        public static bool IsTrialAndCanPurchase(PlayerIndex player)
        {
            SignedInGamer gamer = Gamer.SignedInGamers[player];
            return IsTrial && gamer != null && gamer.Privileges.AllowPurchaseContent;
        }

        public static bool UserAllowOnlineComms(PlayerIndex player)
        {
            SignedInGamer gamer = Gamer.SignedInGamers[player];
            return gamer != null && gamer.Privileges.AllowCommunication != GamerPrivilegeSetting.Blocked;
        }

        public static bool UserAllowOnlineSessions(PlayerIndex player)
        {
            SignedInGamer gamer = Gamer.SignedInGamers[player];
            return gamer != null && gamer.Privileges.AllowOnlineSessions;
        }
    }
}
