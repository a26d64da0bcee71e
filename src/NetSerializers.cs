using System;
using System.Collections.Generic;
using System.Threading;
using Lidgren.Network;

namespace Locus.NetMessage
{
	public delegate object OnReadMsg(NetIncomingMessage msg);
	public delegate void OnWriteMsg(object obj, NetOutgoingMessage msg);

	public static class NetSerializers
	{
		private static Dictionary<Type, ReadWriteDelegate> readwriteDic = new Dictionary<Type, ReadWriteDelegate>();
		private static List<Type> unSupportedTypes = new List<Type>();

		static NetSerializers()
		{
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

		public static void AddSerializer<T>(Func<NetIncomingMessage, T> readDelegate, Action<T, NetOutgoingMessage> writeDelegate)
		{
			Type typeFromHandle = typeof(T);
			Type typeFromHandle2 = typeof(List<T>);
			if (readwriteDic.ContainsKey(typeFromHandle))
			{
				return;
			}
			if (default(T) == null && typeFromHandle != typeof(string))
			{
				Dictionary<Type, ReadWriteDelegate> dictionary = readwriteDic;
				Type key = typeFromHandle;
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
					bool value = obj != null;
					msg.Write(value);
					if (value)
					{
						writeDelegate((T)obj, msg);
					}
				};
				dictionary.Add(key, new ReadWriteDelegate
				{
					readMsg = readMsg,
					writeMsg = writeMsg
				});
			}
			else
			{
				Dictionary<Type, ReadWriteDelegate> dictionary2 = readwriteDic;
				Type key2 = typeFromHandle;
				OnReadMsg readMsg2 = delegate(NetIncomingMessage msg)
				{
					return readDelegate(msg);
				};
				OnWriteMsg writeMsg2 = delegate(object obj, NetOutgoingMessage msg)
				{
					writeDelegate((T)obj, msg);
				};
				dictionary2.Add(key2, new ReadWriteDelegate
				{
					readMsg = readMsg2,
					writeMsg = writeMsg2
				});
			}
			readwriteDic.Add(typeFromHandle2, new ReadWriteDelegate
			{
				readMsg = delegate(NetIncomingMessage msg)
				{
					if (msg.ReadBoolean())
					{
						int num2 = ReadElementCount(msg);
						List<T> list = new List<T>();
						for (int j = 0; j < num2; j++)
						{
							list.Add(readDelegate(msg));
						}
						return list;
					}
					return null;
				},
				writeMsg = delegate(object obj, NetOutgoingMessage msg)
				{
					bool value2 = obj != null;
					msg.Write(value2);
					if (value2)
					{
						List<T> list2 = (List<T>)obj;
						msg.Write(list2.Count);
						for (int i = 0; i < list2.Count; i++)
						{
							writeDelegate(list2[i], msg);
						}
					}
				}
			});
		}

		public static void AddSerializerWithReflection<T>() where T : new()
		{
			AddSerializer(NetReflectionSerializer.BuildRead<T>(), NetReflectionSerializer.BuildWrite<T>());
		}

		public static void Serialize(this NetOutgoingMessage msg, object target, Type t = null)
		{
			if (t == null)
			{
				t = target.GetType();
			}
			if (readwriteDic.TryGetValue(t, out ReadWriteDelegate value))
			{
				value.writeMsg(target, msg);
			}
			else if (t.IsEnum)
			{
				msg.Write(Convert.ToByte(target));
			}
			else if (TryGetDictionaryDelegates(t, out value))
			{
				value.writeMsg(target, msg);
			}
			else
			{
				NetDebug.Log("Type serializer not found : " + t);
			}
		}

		public static object Deserialize(this NetIncomingMessage msg, Type t)
		{
			if (readwriteDic.TryGetValue(t, out ReadWriteDelegate value))
			{
				return value.readMsg(msg);
			}
			if (t.IsEnum)
			{
				return Enum.ToObject(t, msg.ReadByte());
			}
			if (TryGetDictionaryDelegates(t, out value))
			{
				return value.readMsg(msg);
			}
			NetDebug.Log("Type deserializer not found : " + t);
			return null;
		}

		private static bool TryGetDictionaryDelegates(Type t, out ReadWriteDelegate delegates)
		{
			delegates = null;
			if (!NetMessageUtility.IsDictionary(t))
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
				List<Type> list = unSupportedTypes;
				List<Type> list2 = new List<Type>(list);
				if (!list2.Contains(t))
				{
					list2.Add(t);
					Interlocked.Exchange(ref unSupportedTypes, list2);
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
				List<Type> list3 = unSupportedTypes;
				List<Type> list4 = new List<Type>(list3);
				if (!list4.Contains(t))
				{
					list4.Add(t);
					Interlocked.Exchange(ref unSupportedTypes, list4);
				}
				return false;
			}
			delegates = new ReadWriteDelegate();
			delegates.writeMsg = delegate(object obj, NetOutgoingMessage outMsg)
			{
				bool value = obj != null;
				outMsg.Write(value);
				if (value)
				{
					System.Collections.IDictionary dictionary = (System.Collections.IDictionary)obj;
					outMsg.Write(dictionary.Count);
					foreach (System.Collections.DictionaryEntry item in dictionary)
					{
						keyDelegates.writeMsg(item.Key, outMsg);
						valueDelegates.writeMsg(item.Value, outMsg);
					}
				}
			};
			System.Reflection.ConstructorInfo cTor = t.GetConstructor(Type.EmptyTypes);
			delegates.readMsg = delegate(NetIncomingMessage inMsg)
			{
				if (inMsg.ReadBoolean())
				{
					System.Collections.IDictionary dictionary2 = (System.Collections.IDictionary)cTor.Invoke(null);
					int num = ReadElementCount(inMsg);
					for (int i = 0; i < num; i++)
					{
						dictionary2.Add(keyDelegates.readMsg(inMsg), valueDelegates.readMsg(inMsg));
					}
					return dictionary2;
				}
				return null;
			};
			Dictionary<Type, ReadWriteDelegate> dictionary3 = readwriteDic;
			Dictionary<Type, ReadWriteDelegate> dictionary4 = new Dictionary<Type, ReadWriteDelegate>(dictionary3);
			if (!dictionary4.ContainsKey(t))
			{
				dictionary4.Add(t, delegates);
				Interlocked.Exchange(ref readwriteDic, dictionary4);
			}
			return true;
		}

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

		private class ReadWriteDelegate
		{
			public OnReadMsg readMsg;
			public OnWriteMsg writeMsg;
		}
	}
}
