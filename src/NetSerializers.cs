/*
 * Maps each type to a pair of read and write delegates that move values through Lidgren messages.
 * The static constructor registers the primitives and string. AddSerializer registers a type and,
 * alongside it, List of that type. Serialize and Deserialize look for the exact type first, then
 * write enums as one byte, then build dictionary delegates on demand from the key and value
 * serializers and cache them. The wire format carries no type tags, so both ends must register the
 * same types in the same way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Lidgren.Network;

namespace Locus.NetMessage
{
	public delegate object OnReadMsg(NetIncomingMessage msg);
	public delegate void OnWriteMsg(object obj, NetOutgoingMessage msg);

	public static class NetSerializers
	{
		/// <summary>
		/// Keyed by exact type, so a subclass of a registered type does not match its base entry.
		/// Dictionary entries are added later by copying the table and swapping the reference.
		/// </summary>
		private static Dictionary<Type, ReadWriteDelegate> readwriteDic = new Dictionary<Type, ReadWriteDelegate>();
		/// <summary>
		/// Dictionary types whose key or value has no serializer, remembered so later lookups fail
		/// fast.
		/// </summary>
		private static List<Type> unSupportedTypes = new List<Type>();

		static NetSerializers()
		{
			// Every type here is a value type or string, so each takes the plain branch of
			// AddSerializer and is written with no presence flag.
			AddSerializer(msg => msg.ReadBoolean(), (value, msg) => msg.Write(value));
			AddSerializer(msg => msg.ReadByte(), (value, msg) => msg.Write(value));
			AddSerializer(msg => msg.ReadSByte(), (value, msg) => msg.Write(value));
			AddSerializer(msg => msg.ReadInt16(), (value, msg) => msg.Write(value));
			AddSerializer(msg => msg.ReadUInt16(), (value, msg) => msg.Write(value));
			AddSerializer(msg => msg.ReadInt32(), (value, msg) => msg.Write(value));
			AddSerializer(msg => msg.ReadUInt32(), (value, msg) => msg.Write(value));
			AddSerializer(msg => msg.ReadInt64(), (value, msg) => msg.Write(value));
			AddSerializer(msg => msg.ReadUInt64(), (value, msg) => msg.Write(value));
			AddSerializer(msg => msg.ReadSingle(), (value, msg) => msg.Write(value));
			AddSerializer(msg => msg.ReadDouble(), (value, msg) => msg.Write(value));
			AddSerializer(msg => msg.ReadString(), (value, msg) => msg.Write(value));
		}

		/// <summary>
		/// Only the first registration for a type counts; a later call for the same T returns
		/// without touching the table, so List of T is also registered only once.
		/// </summary>
		public static void AddSerializer<T>(Func<NetIncomingMessage, T> readDelegate, Action<T, NetOutgoingMessage> writeDelegate)
		{
			Type type = typeof(T);
			Type listType = typeof(List<T>);
			if (readwriteDic.ContainsKey(type))
			{
				return;
			}
			// Holds for reference types and Nullable types, except string. These get a leading
			// bool: null is written as false alone, and any other value as true followed by the
			// payload.
			if (default(T) == null && type != typeof(string))
			{
				OnReadMsg readMsg = delegate(NetIncomingMessage msg)
				{
					if (msg.ReadBoolean())
					{
						return readDelegate(msg);
					}
					return null;
				};
				OnWriteMsg writeMsg = delegate(object obj, NetOutgoingMessage msg)
				{
					bool hasValue = obj != null;
					msg.Write(hasValue);
					if (hasValue)
					{
						writeDelegate((T)obj, msg);
					}
				};
				readwriteDic.Add(type, new ReadWriteDelegate
				{
					readMsg = readMsg,
					writeMsg = writeMsg
				});
			}
			else
			{
				OnReadMsg readMsg = delegate(NetIncomingMessage msg)
				{
					return readDelegate(msg);
				};
				OnWriteMsg writeMsg = delegate(object obj, NetOutgoingMessage msg)
				{
					writeDelegate((T)obj, msg);
				};
				readwriteDic.Add(type, new ReadWriteDelegate
				{
					readMsg = readMsg,
					writeMsg = writeMsg
				});
			}
			// Lists are written as a presence flag, an Int32 count, then each element through the
			// raw delegate with no per-element flag, e.g. List<int> {5, 7} becomes true, 2, 5, 7.
			readwriteDic.Add(listType, new ReadWriteDelegate
			{
				readMsg = delegate(NetIncomingMessage msg)
				{
					if (msg.ReadBoolean())
					{
						// Checks the count against the data left before any element is read.
						int count = ReadElementCount(msg);
						List<T> list = new List<T>();
						for (int j = 0; j < count; j++)
						{
							list.Add(readDelegate(msg));
						}
						return list;
					}
					return null;
				},
				writeMsg = delegate(object obj, NetOutgoingMessage msg)
				{
					bool hasValue = obj != null;
					msg.Write(hasValue);
					if (hasValue)
					{
						List<T> list = (List<T>)obj;
						msg.Write(list.Count);
						for (int i = 0; i < list.Count; i++)
						{
							writeDelegate(list[i], msg);
						}
					}
				}
			});
		}

		/// <summary>
		/// T must have a parameterless constructor; the reflected delegates then go through
		/// AddSerializer like any other.
		/// </summary>
		public static void AddSerializerWithReflection<T>() where T : new()
		{
			AddSerializer(NetReflectionSerializer.BuildRead<T>(), NetReflectionSerializer.BuildWrite<T>());
		}

		/// <summary>
		/// With no t given the runtime type of target is used, so a null target needs an explicit t
		/// or GetType throws. If no handler matches, only a log line is produced and nothing is
		/// written for the value.
		/// </summary>
		public static void Serialize(this NetOutgoingMessage msg, object target, Type t = null)
		{
			if (t == null)
			{
				t = target.GetType();
			}
			if (readwriteDic.TryGetValue(t, out ReadWriteDelegate delegates))
			{
				delegates.writeMsg(target, msg);
			}
			else if (t.IsEnum)
			{
				// Enums take one byte; Convert.ToByte throws OverflowException for underlying
				// values outside 0–255, e.g. -1 or 300.
				msg.Write(Convert.ToByte(target));
			}
			else if (TryGetDictionaryDelegates(t, out delegates))
			{
				delegates.writeMsg(target, msg);
			}
			else
			{
				NetDebug.Log("Type serializer not found : " + t);
			}
		}

		/// <summary>
		/// Lookup order matches Serialize, so enum and dictionary values are read back the way they
		/// were written; with no handler it logs and returns null without consuming data.
		/// </summary>
		public static object Deserialize(this NetIncomingMessage msg, Type t)
		{
			if (readwriteDic.TryGetValue(t, out ReadWriteDelegate delegates))
			{
				return delegates.readMsg(msg);
			}
			if (t.IsEnum)
			{
				return Enum.ToObject(t, msg.ReadByte());
			}
			if (TryGetDictionaryDelegates(t, out delegates))
			{
				return delegates.readMsg(msg);
			}
			NetDebug.Log("Type deserializer not found : " + t);
			return null;
		}

		/// <summary>
		/// Builds dictionary delegates from the first two generic arguments of t. An enum key or
		/// value becomes one byte, and any other key or value type must already be in readwriteDic.
		/// Otherwise t is added to unSupportedTypes and false is returned.
		/// </summary>
		private static bool TryGetDictionaryDelegates(Type t, out ReadWriteDelegate delegates)
		{
			delegates = null;
			if (!t.IsDictionary())
			{
				return false;
			}
			if (unSupportedTypes.Contains(t))
			{
				return false;
			}
			Type keyType = t.GetGenericArguments()[0];
			Type valueType = t.GetGenericArguments()[1];
			ReadWriteDelegate keyDelegates;
			if (keyType.IsEnum)
			{
				keyDelegates = new ReadWriteDelegate
				{
					readMsg = delegate(NetIncomingMessage inMsg)
					{
						return Enum.ToObject(keyType, inMsg.ReadByte());
					},
					writeMsg = delegate(object obj, NetOutgoingMessage outMsg)
					{
						outMsg.Write(Convert.ToByte(obj));
					}
				};
			}
			else if (!readwriteDic.TryGetValue(keyType, out keyDelegates))
			{
				// Copy-and-swap, so code still holding the old list keeps reading an unchanged
				// copy.
				List<Type> newTypes = new List<Type>(unSupportedTypes);
				if (!newTypes.Contains(t))
				{
					newTypes.Add(t);
					Interlocked.Exchange(ref unSupportedTypes, newTypes);
				}
				return false;
			}
			ReadWriteDelegate valueDelegates;
			if (valueType.IsEnum)
			{
				valueDelegates = new ReadWriteDelegate
				{
					readMsg = delegate(NetIncomingMessage inMsg)
					{
						return Enum.ToObject(valueType, inMsg.ReadByte());
					},
					writeMsg = delegate(object obj, NetOutgoingMessage outMsg)
					{
						outMsg.Write(Convert.ToByte(obj));
					}
				};
			}
			else if (!readwriteDic.TryGetValue(valueType, out valueDelegates))
			{
				List<Type> newTypes = new List<Type>(unSupportedTypes);
				if (!newTypes.Contains(t))
				{
					newTypes.Add(t);
					Interlocked.Exchange(ref unSupportedTypes, newTypes);
				}
				return false;
			}
			delegates = new ReadWriteDelegate();
			// Layout is a presence flag, an Int32 count, then key and value in turn, each through
			// its own delegate, so a nullable key or value carries its own flag.
			delegates.writeMsg = delegate(object obj, NetOutgoingMessage outMsg)
			{
				bool hasValue = obj != null;
				outMsg.Write(hasValue);
				if (hasValue)
				{
					IDictionary dictionary = (IDictionary)obj;
					outMsg.Write(dictionary.Count);
					foreach (DictionaryEntry item in dictionary)
					{
						keyDelegates.writeMsg(item.Key, outMsg);
						valueDelegates.writeMsg(item.Value, outMsg);
					}
				}
			};
			// Looked up once, when the delegates are built; reading a non-null dictionary needs t
			// to have a parameterless constructor, since cTor is invoked for each one.
			ConstructorInfo cTor = t.GetConstructor(Type.EmptyTypes);
			delegates.readMsg = delegate(NetIncomingMessage inMsg)
			{
				if (inMsg.ReadBoolean())
				{
					IDictionary dictionary = (IDictionary)cTor.Invoke(null);
					int count = ReadElementCount(inMsg);
					for (int i = 0; i < count; i++)
					{
						// The key is read before the value, matching the write order;
						// IDictionary.Add throws if the incoming data repeats a key.
						dictionary.Add(keyDelegates.readMsg(inMsg), valueDelegates.readMsg(inMsg));
					}
					return dictionary;
				}
				return null;
			};
			// If another call cached t first, its entry is kept, and the delegates built here are
			// still returned for this call.
			Dictionary<Type, ReadWriteDelegate> newDic = new Dictionary<Type, ReadWriteDelegate>(readwriteDic);
			if (!newDic.ContainsKey(t))
			{
				newDic.Add(t, delegates);
				Interlocked.Exchange(ref readwriteDic, newDic);
			}
			return true;
		}

		/// <summary>
		/// Counts are measured against the remaining bits, because every element takes at least one
		/// bit. E.g. with 40 bits left, a count of 1000 raises NetException before any list is
		/// filled.
		/// </summary>
		private static int ReadElementCount(NetIncomingMessage msg)
		{
			int count = msg.ReadInt32();
			long remainingBits = msg.LengthBits - msg.Position;
			if (count < 0 || count > remainingBits)
			{
				throw new NetException("Element count " + count + " exceeds remaining message data");
			}
			return count;
		}

		/// <summary>
		/// Pairs a reader and a writer for one type; the stored writers add any null flags
		/// themselves.
		/// </summary>
		private class ReadWriteDelegate
		{
			public OnReadMsg readMsg;
			public OnWriteMsg writeMsg;
		}
	}
}
