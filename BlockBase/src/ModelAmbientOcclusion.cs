using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Net;

namespace BlockBase
{
	public class ModelAmbientOcclusion
	{
		public static bool ComputeNormals = false;

		//=======================================================================
		public static void ExtractFaceInfoFromVB(
			ModelMeshPart meshPart,
			ref Matrix parentTransform,
			float scale,
			ushort[] allIndices,
			Tank.VertexPositionNormal[] allVertices,
			ref int primitiveIndexTimes3InThisMeshPart,
			ref bool mirrorX,
			out Vector3 vertex0,
			out Vector3 vertex1,
			out Vector3 vertex2,
			out Vector3 normal0,
			out Vector3 normal1,
			out Vector3 normal2)
		{
			// The first of the triangle's three consecutive entries in allIndices sits at the
			// part's StartIndex plus the caller's running offset. For example, StartIndex 120 and
			// an offset of 9 read indices 120+9, 130 and 131, so the caller must advance the
			// offset by 3 per triangle.
			int allIndicesBaseIndex = meshPart.StartIndex +
				primitiveIndexTimes3InThisMeshPart;

			// Each index is local to the mesh part, so VertexOffset is added to reach the shared
			// vertex array. The position goes through parentTransform first and is scaled
			// afterwards, so any translation in the matrix is scaled as well.
			vertex0 = Vector3.Transform(allVertices[allIndices[allIndicesBaseIndex]
				+ meshPart.VertexOffset].Position,
                parentTransform) * scale;
			vertex1 = Vector3.Transform(allVertices[allIndices[allIndicesBaseIndex + 1]
				+ meshPart.VertexOffset].Position,
                parentTransform) * scale;
			vertex2 = Vector3.Transform(allVertices[allIndices[allIndicesBaseIndex + 2]
				+ meshPart.VertexOffset].Position,
                parentTransform) * scale;
			
			// TransformNormal drops the translation part of parentTransform, and Normalize removes
			// any length change from the matrix, which is also why scale is not applied here.
			if (ComputeNormals)
			{
				normal0 = Vector3.Normalize(
					Vector3.TransformNormal(allVertices[allIndices[allIndicesBaseIndex]
						+ meshPart.VertexOffset].Normal,
                        parentTransform)
					);
				normal1 = Vector3.Normalize(
					Vector3.TransformNormal(allVertices[allIndices[allIndicesBaseIndex + 1]
						+ meshPart.VertexOffset].Normal,
                         parentTransform)
					);
				normal2 = Vector3.Normalize(
					Vector3.TransformNormal(allVertices[allIndices[allIndicesBaseIndex+2]
						+ meshPart.VertexOffset].Normal,
                         parentTransform)
					);
			}
			else
			{
				// With ComputeNormals off the out parameters still have to be assigned, so callers
				// get zero vectors rather than usable normals.
				normal0 = Vector3.Zero;
				normal1 = Vector3.Zero;
				normal2 = Vector3.Zero;
			}

			// hack to mirror X axis
			if (mirrorX)
			{
				// Positions and normals are negated together so each normal keeps pointing the
				// same way relative to its mirrored face.
				vertex0.X = vertex0.X * -1.0f;
				vertex1.X = vertex1.X * -1.0f;
				vertex2.X = vertex2.X * -1.0f;
				normal0.X = normal0.X * -1.0f;
				normal1.X = normal1.X * -1.0f;
				normal2.X = normal2.X * -1.0f;
			}
		}
	}

	/// <summary>
	/// Most match-wide values live in numbered session property slots, which only the host writes
	/// and every machine reads back through the properties below.
	/// </summary>
	public class NetGame
	{
		public const int latestProtocolVersion = 0;
		public const char SubVersionAsChar = '2';
		/// <summary>
		/// Slot numbers into SessionProperties used by the properties and by DebugSettings.Sync.
		/// </summary>
		public const int IndexLevel = 0;
		public const int IndexDurationIndex = 1;
		public const int IndexState = 2;
		public const int IndexSecondsRemaining = 3;
		public const int IndexSubVersion = 4;
		public const int IndexDebugSettings = 6;
		public const int IndexProtocolVersion = 7;

		public static int LocalProtocolVersion = latestProtocolVersion;


		/// <summary>
		/// Index 0 means automatic and takes AutomaticFrameBetweenPackets, so values[0] is never
		/// returned by Value, and indices 1 to 6 map directly to 1 to 6 frames.
		/// </summary>
		public class FrameBetweenPackets
		{
			private static readonly int[] values = new int[]
			{
				-1, 1, 2, 3, 4, 5, 6
			};

			public static int Value
			{
				get
				{
					if (!IsAutomatic)
					{
						return values[NetGame.FrameBetweenPackets.Index];
					}
					return NetGame.AutomaticFrameBetweenPackets;
				}
			}

			public static bool IsAutomatic
			{
				get
				{
					return NetGame.FrameBetweenPackets.Index == 0;
				}
			}

			public static int Index = 0;

			public static void Switch()
			{
				// Cycles through all seven entries and wraps from 6 back to 0, which returns to
				// automatic.
				NetGame.FrameBetweenPackets.Index = (NetGame.FrameBetweenPackets.Index + 1) % NetGame.FrameBetweenPackets.values.Length;
			}
		}

		/// <summary>
		/// Packs three settings into one session int: simulated quality in the units, the
		/// frame-between-packets index times 8, and the MG damage index times 64. For example,
		/// quality 2, frame index 3 and MG index 1 pack to 2 + 24 + 64 = 90.
		/// </summary>
		public class DebugSettings
		{
			private const int bitsPerItem = 3;
			private const int maxValuePerItem = 8;
			private const int startNetQuality = 1;
			private const int startFrameBetweenPackets = 8;
			private const int startMGdamage = 64;

			public static void Sync()
			{
				// The host publishes its own settings, then decodes them like any client, so the
				// host's values round-trip through the same path.
				if (Melradex.Networking.Utils.LocalNetworkGamer.IsHost)
				{
					int packed = 0;
					packed += (int)Melradex.Networking.Utils.SimulatedQuality;
					packed += NetGame.FrameBetweenPackets.Index * startFrameBetweenPackets;
					packed += Gun.MGdamage.Index * startMGdamage;

					// The slot is written only when it is unset or different, so an unchanged
					// value is not set again.
					if (false == Melradex.Networking.Utils.SessionProperties[IndexDebugSettings].HasValue ||
						Melradex.Networking.Utils.SessionProperties[IndexDebugSettings].Value != packed)
					{
						Melradex.Networking.Utils.SessionProperties[IndexDebugSettings] = packed;
					}
				}
				// A client that has not yet received the slot keeps its local settings.
				if (false == Melradex.Networking.Utils.SessionProperties[IndexDebugSettings].HasValue)
				{
					return;
				}
				int value = Melradex.Networking.Utils.SessionProperties[IndexDebugSettings].Value;
				// Decoding reverses the packing: 90 / 64 = 1 with 26 left, 26 / 8 = 3 with 2 left.
				// This only round-trips while quality and the frame index each stay below 8.
				int mgDamageIndex = value / startMGdamage;
				value -= mgDamageIndex * startMGdamage;
				int frameBetweenPacketsIndex = value / startFrameBetweenPackets;
				value -= frameBetweenPacketsIndex * startFrameBetweenPackets;
				int simulatedQuality = value;
				if (Gun.MGdamage.Index != mgDamageIndex)
				{
					Gun.MGdamage.Index = mgDamageIndex;
				}
				if (NetGame.FrameBetweenPackets.Index != frameBetweenPacketsIndex)
				{
					NetGame.FrameBetweenPackets.Index = frameBetweenPacketsIndex;
				}
				if ((int)Melradex.Networking.Utils.SimulatedQuality != simulatedQuality)
				{
					Melradex.Networking.Utils.SimulatedQuality = (Melradex.Networking.Utils.NetSimulatedQuality)simulatedQuality;
				}
			}
		}
		
		public static bool IsPlaying
		{
			get
			{
				// A host that is alone in the session counts as playing.
				return NetGame.State == NetGame.StateT.Playing || NetGame.State == NetGame.StateT.HostIsAlone;
			}
		}

		public static bool IsNetworkGame = false;
		public static bool IsNetGameEndedByUserRequestNotError = false;
		
		public enum StateT
		{
			None,
			PreGame,
			Loading,
			HostIsAlone,
			Playing,
			PostGame
		}
		
		public static void RequestEndSession(bool isUserRequestAndNotError)
		{
			// Every player's network link is dissociated before the session is disposed, and the
			// reason is stored for later reads.
			foreach (Player potentiallyLocalPlayer in Player.Instances)
			{
				potentiallyLocalPlayer.NetPlayer.Dissociate();
			}
			NetGame.IsNetGameEndedByUserRequestNotError = isUserRequestAndNotError;
			Melradex.Networking.Utils.DisposeSession();
		}

		public static StateT PreviousState;
		public static bool IsFreeRoam = false;
		
		/// <summary>
		/// Returned by FrameBetweenPackets.Value while its Index is 0.
		/// </summary>
		public static int AutomaticFrameBetweenPackets = 3;

		/// <summary>
		/// Reads fall back to 0 when there is no usable session or the slot is unset. Writes from a
		/// non-host are ignored, and a failed write is swallowed, leaving the previous value. The
		/// properties below follow the same pattern.
		/// </summary>
		public static int Level
		{
			get
			{
				if (Melradex.Networking.Utils.SessionOK && Melradex.Networking.Utils.SessionProperties[IndexLevel].HasValue)
				{
					return Melradex.Networking.Utils.SessionProperties[IndexLevel].Value;
				}
				return 0;
			}
			set
			{
				if (Melradex.Networking.Utils.IsHost)
				{
					try
					{
						Melradex.Networking.Utils.SessionProperties[IndexLevel] = value;
					}
					catch (Exception)
					{
					}
				}
			}
		}

		public static int DurationIndex
		{
			get
			{
				if (Melradex.Networking.Utils.SessionOK && Melradex.Networking.Utils.SessionProperties[IndexDurationIndex].HasValue)
				{
					return Melradex.Networking.Utils.SessionProperties[IndexDurationIndex].Value;
				}
				return 0;
			}
			set
			{
				if (Melradex.Networking.Utils.IsHost)
				{
					try
					{
						Melradex.Networking.Utils.SessionProperties[IndexDurationIndex] = value;
					}
					catch (Exception)
					{
					}
				}
			}
		}

		public static StateT State
		{
			get
			{
				if (Melradex.Networking.Utils.SessionOK && Melradex.Networking.Utils.SessionProperties[IndexState].HasValue)
				{
					return (StateT)Melradex.Networking.Utils.SessionProperties[IndexState].Value;
				}
				// With no session or an unset slot the state reads as None, so IsPlaying is false.
				return StateT.None;
			}
			set
			{
				if (Melradex.Networking.Utils.IsHost)
				{
					try
					{
						Melradex.Networking.Utils.SessionProperties[IndexState] = (int)value;
					}
					catch (Exception)
					{
					}
				}
			}
		}

		public static int SecondsRemainingAdvertised
		{
			get
			{
				if (Melradex.Networking.Utils.SessionOK && Melradex.Networking.Utils.SessionProperties[IndexSecondsRemaining].HasValue)
				{
					return Melradex.Networking.Utils.SessionProperties[IndexSecondsRemaining].Value;
				}
				return 0;
			}
			set
			{
				if (Melradex.Networking.Utils.IsHost)
				{
					try
					{
						Melradex.Networking.Utils.SessionProperties[IndexSecondsRemaining] = value;
					}
					catch (Exception)
					{
					}
				}
			}
		}

		public static int HostProtocolVersion
		{
			get
			{
				if (Melradex.Networking.Utils.SessionOK && Melradex.Networking.Utils.SessionProperties[IndexProtocolVersion].HasValue)
				{
					return Melradex.Networking.Utils.SessionProperties[IndexProtocolVersion].Value;
				}
				// A missing value is taken to mean the host uses the latest protocol version.
				return latestProtocolVersion;
			}
			set
			{
				if (Melradex.Networking.Utils.IsHost)
				{
					try
					{
						Melradex.Networking.Utils.SessionProperties[IndexProtocolVersion] = value;
					}
					catch (Exception)
					{
					}
				}
			}
		}

		/// <summary>
		/// Write-only: the host advertises the value, and nothing here reads it back.
		/// </summary>
		public static int SubVersionProperty
		{
			set
			{
				if (!Melradex.Networking.Utils.IsHost)
				{
					return;
				}
				try
				{
					Melradex.Networking.Utils.SessionProperties[IndexSubVersion] = value;
				}
				catch (Exception)
				{
				}
			}
		}

		public static int ComputeSecondsRemaining
		{
			get
			{
				// A network game takes minutes from the durationMinutes table at DurationIndex.
				// Otherwise free roam lasts 3600 seconds and any other local game 300 seconds.
				int totalSeconds = NetGame.IsNetworkGame ? (MenusBlock.RenderCallbacks.GameSettings.durationMinutes[NetGame.DurationIndex] * 60) : (60 * (NetGame.IsFreeRoam ? 60 : 5));
				// The whole part of the current time is subtracted and the result is clamped at
				// zero. For example, 300 seconds with a time of 310.7 gives -10, which is returned
				// as 0.
				return Math.Max(0, totalSeconds - (int)Updates.Time.CurrentTime);
			}
		}
	}
}
