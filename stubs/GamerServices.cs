// Stands in for XNA 4.0's Microsoft.Xna.Framework.GamerServices API, which MonoGame does not have.
// One local signed-in gamer (gamertag from the environment variable XNA_GAMERTAG, default "Player"),
// no online account, no Guide overlay, and avatars that never draw.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum GamerPrivilegeSetting { Blocked }

    public class GamerCollection<T> : ReadOnlyCollection<T> where T : Gamer
    {
        public GamerCollection(IList<T> list) : base(list) { }
    }

    public sealed class SignedInGamerCollection : GamerCollection<SignedInGamer>
    {
        internal SignedInGamerCollection(IList<SignedInGamer> list) : base(list) { }

        /// <summary>
        /// The gamer signed in on that pad, or null.
        /// </summary>
        public SignedInGamer this[PlayerIndex index] { get { return this.FirstOrDefault(g => g.PlayerIndex == index); } }
    }

    public abstract class Gamer
    {
        public static SignedInGamerCollection SignedInGamers { get { return signedInGamers; } }
        static readonly SignedInGamerCollection signedInGamers = new SignedInGamerCollection(new[] { SignedInGamer.Local });

        protected Gamer(string gamertag)
        {
            Gamertag = gamertag;
        }

        public string Gamertag { get; private set; }
        public object Tag { get; set; }
        public bool IsDisposed { get; internal set; }

        /// <summary>
        /// Every gamer has the same stand-in profile; the callback runs at a later
        /// GamerServicesDispatcher.Update.
        /// </summary>
        public IAsyncResult BeginGetProfile(AsyncCallback callback, object asyncState)
        {
            return GamerServicesDispatcher.Begin(GamerProfile.Instance, callback, asyncState);
        }

        public GamerProfile EndGetProfile(IAsyncResult result)
        {
            return (GamerProfile)GamerServicesDispatcher.End(result);
        }
    }

    public sealed class SignedInGamer : Gamer
    {
        internal static readonly SignedInGamer Local = new SignedInGamer();

        SignedInGamer() : base(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XNA_GAMERTAG")) ? "Player" : Environment.GetEnvironmentVariable("XNA_GAMERTAG"))
        {
        }

        /// <summary>
        /// Stand-in only (XNA signs gamers in through its Guide): puts the one local gamer on the pad
        /// that the game has bound. Until called, the gamer is on PlayerIndex.One.
        /// </summary>
        public static void BindPad(PlayerIndex playerIndex)
        {
            Local.PlayerIndex = playerIndex;
        }

        public PlayerIndex PlayerIndex { get; private set; }
        public GameDefaults GameDefaults { get; } = new GameDefaults();
        public GamerPrivileges Privileges { get; } = new GamerPrivileges();

        public GamerProfile GetProfile()
        {
            return GamerProfile.Instance;
        }
    }

    public sealed class GameDefaults
    {
        public bool MoveWithRightThumbStick { get { return false; } }
        public bool InvertYAxis { get { return false; } }
    }

    /// <summary>
    /// Not an online account: online sessions and communication are refused, purchases allowed.
    /// </summary>
    public sealed class GamerPrivileges
    {
        public bool AllowOnlineSessions { get { return false; } }
        public GamerPrivilegeSetting AllowCommunication { get { return GamerPrivilegeSetting.Blocked; } }
        public bool AllowPurchaseContent { get { return true; } }
    }

    public sealed class GamerProfile
    {
        internal static readonly GamerProfile Instance = new GamerProfile();
        readonly byte[] picture = SolidPng(64, 64, 90, 110, 140);

        /// <summary>
        /// A 64x64 PNG of one colour.
        /// </summary>
        public Stream GetGamerPicture()
        {
            return new MemoryStream(picture, false);
        }

        static byte[] SolidPng(int width, int height, byte r, byte g, byte b)
        {
            // Each row: filter byte 0, then RGB triplets.
            int stride = 1 + 3 * width;
            byte[] raw = new byte[stride * height];
            for (int i = 0; i < raw.Length; i++)
            {
                int x = i % stride;
                raw[i] = x == 0 ? (byte)0 : (x - 1) % 3 == 0 ? r : (x - 1) % 3 == 1 ? g : b;
            }

            MemoryStream idat = new MemoryStream();
            using (ZLibStream z = new ZLibStream(idat, CompressionLevel.Optimal, true))
                z.Write(raw, 0, raw.Length);

            byte[] ihdr = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
            BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
            ihdr[8] = 8; // bit depth
            ihdr[9] = 2; // colour type RGB

            MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            WriteChunk(png, "IHDR", ihdr);
            WriteChunk(png, "IDAT", idat.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void WriteChunk(Stream png, string type, byte[] data)
        {
            byte[] typeAndData = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            byte[] word = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
            png.Write(word, 0, 4);
            png.Write(typeAndData, 0, typeAndData.Length);

            // CRC-32 (polynomial 0xEDB88320) over type and data.
            uint crc = 0xFFFFFFFF;
            foreach (byte octet in typeAndData)
            {
                crc ^= octet;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc >> 1) ^ (0xEDB88320 & (0 - (crc & 1)));
            }
            BinaryPrimitives.WriteUInt32BigEndian(word, ~crc);
            png.Write(word, 0, 4);
        }
    }

    /// <summary>
    /// The Guide overlay never opens: the Show* calls change nothing.
    /// </summary>
    public static class Guide
    {
        public static bool IsVisible { get { return false; } }

        /// <summary>
        /// Starts true; only a test's own call sets it to false (paid).
        /// </summary>
        public static bool SimulateTrialMode { get; set; } = true;
        public static bool IsTrialMode { get { return SimulateTrialMode; } }

        public static void ShowSignIn(int paneCount, bool onlineOnly) { }
        public static void ShowComposeMessage(PlayerIndex player, string text, IEnumerable<Gamer> recipients) { }
        public static void ShowMarketplace(PlayerIndex player) { }
        public static void ShowGameInvite(PlayerIndex player, IEnumerable<Gamer> recipients) { }
    }

    /// <summary>
    /// Completes the stand-in's Begin* requests: each one's callback runs on the thread that calls
    /// Update, at the first Update after the request (the engine calls it once per frame).
    /// </summary>
    public static class GamerServicesDispatcher
    {
        static readonly ConcurrentQueue<Action> pending = new ConcurrentQueue<Action>();

        public static void Update()
        {
            Action complete;
            for (int count = pending.Count; count > 0 && pending.TryDequeue(out complete); count--)
                complete();
        }

        internal static IAsyncResult Begin(object result, AsyncCallback callback, object asyncState)
        {
            Request request = new Request { AsyncState = asyncState, Result = result };
            pending.Enqueue(() =>
            {
                request.IsCompleted = true;
                callback(request);
            });
            return request;
        }

        internal static object End(IAsyncResult result)
        {
            return ((Request)result).Result;
        }

        sealed class Request : IAsyncResult
        {
            public object Result;
            public object AsyncState { get; set; }
            public WaitHandle AsyncWaitHandle { get { return null; } }
            public bool CompletedSynchronously { get { return false; } }
            public bool IsCompleted { get; set; }
        }
    }

    public enum AvatarAnimationPreset { Clap, FemaleLaugh }

    public struct AvatarExpression { }

    public enum AvatarRendererState { Ready, Unavailable }

    public sealed class AvatarDescription
    {
        public bool IsValid { get { return true; } }
        public float Height { get { return 1.7f; } }

        public static AvatarDescription CreateRandom()
        {
            return new AvatarDescription();
        }

        public static IAsyncResult BeginGetFromGamer(Gamer gamer, AsyncCallback callback, object asyncState)
        {
            return GamerServicesDispatcher.Begin(new AvatarDescription(), callback, asyncState);
        }

        public static AvatarDescription EndGetFromGamer(IAsyncResult result)
        {
            return (AvatarDescription)GamerServicesDispatcher.End(result);
        }
    }

    /// <summary>
    /// Never becomes Ready, so it is never drawn.
    /// </summary>
    public sealed class AvatarRenderer
    {
        public AvatarRenderer(AvatarDescription avatarDescription, bool useLoadingEffect) { }

        public AvatarRendererState State { get { return AvatarRendererState.Unavailable; } }
        public Matrix View { get; set; }
        public Matrix Projection { get; set; }
        public Matrix World { get; set; }
        public Vector3 LightColor { get; set; }
        public Vector3 LightDirection { get; set; }

        public void Draw(IList<Matrix> bones, AvatarExpression expression) { }
    }

    /// <summary>
    /// A one-second clip whose 71 bones stay at identity.
    /// </summary>
    public sealed class AvatarAnimation
    {
        public AvatarAnimation(AvatarAnimationPreset preset) { }

        public TimeSpan Length { get { return TimeSpan.FromSeconds(1); } }
        public TimeSpan CurrentPosition { get; set; }
        public AvatarExpression Expression { get { return new AvatarExpression(); } }
        public ReadOnlyCollection<Matrix> BoneTransforms { get; } = Enumerable.Repeat(Matrix.Identity, 71).ToList().AsReadOnly();
    }
}
