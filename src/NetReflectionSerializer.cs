/*
 * Builds per-type reader and writer delegates from the public fields and properties marked
 * LidParam. Reflection runs once when a delegate is built, and the delegate reuses the collected
 * member and type arrays. Members are sorted by ordinal name, so both sides use the same order
 * whatever order reflection returns. Each value goes through NetSerializers with the member's
 * declared type, and reader and writer must be built for the same type for the byte layouts to
 * line up.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Lidgren.Network;

namespace Locus.NetMessage
{
    public class NetReflectionSerializer
    {
        public static Func<NetIncomingMessage, T> BuildRead<T>() where T : new()
        {
            var fieldArr = typeof(T).GetFields();
            var propertyArr = typeof(T).GetProperties();

            List<MemberInfo> memberInfoList = new List<MemberInfo>();

            for (int i = 0; i < fieldArr.Length; i++)
            {
                if (fieldArr[i].IsDefined(typeof(LidParamAttribute), true))
                {
                    memberInfoList.Add(fieldArr[i]);
                }
            }

            for (int i = 0; i < propertyArr.Length; i++)
            {
                if (propertyArr[i].IsDefined(typeof(LidParamAttribute), true))
                {
                    memberInfoList.Add(propertyArr[i]);
                }
            }

            // Ordinal comparison puts uppercase before lowercase: members "b" and "A" go out as A
            // (65) then b (98).
            memberInfoList.Sort((x, y) => { return String.CompareOrdinal(x.Name, y.Name); });

            MemberInfo[] setterArr = memberInfoList.ToArray();
            Type[] typeArr = new Type[memberInfoList.Count];
            for (int i = 0; i < memberInfoList.Count; i++)
            {
                if (memberInfoList[i] is PropertyInfo)
                {
                    typeArr[i] = ((PropertyInfo) memberInfoList[i]).PropertyType;
                }
                else
                {
                    typeArr[i] = ((FieldInfo) memberInfoList[i]).FieldType;
                }
            }

            return (msg) =>
            {
                // Kept as object so a struct T stays one boxed copy that every SetValue call
                // updates; value types start from their default, and reference types from new T().
                object ret = default(T) != null ? default(T) : new T();

                for (int i = 0; i < setterArr.Length; i++)
                {
                    if (setterArr[i] is PropertyInfo)
                    {
                        ((PropertyInfo) setterArr[i]).SetValue(ret, NetSerializers.Deserialize(msg, typeArr[i]), null);
                    }
                    else
                    {
                        ((FieldInfo) memberInfoList[i]).SetValue(ret, NetSerializers.Deserialize(msg, typeArr[i]));
                    }
                }

                return (T) ret;
            };
        }

        /// <summary>
        /// Unlike BuildRead this has no new() constraint, since it only reads members from an
        /// existing value.
        /// </summary>
        public static Action<T, NetOutgoingMessage> BuildWrite<T>()
        {
            var fieldInfos = typeof(T).GetFields();
            var propInfos = typeof(T).GetProperties();

            List<MemberInfo> memberInfoList = new List<MemberInfo>();

            for (int i = 0; i < fieldInfos.Length; i++)
            {
                if (fieldInfos[i].IsDefined(typeof(LidParamAttribute), true))
                {
                    memberInfoList.Add(fieldInfos[i]);

                }
            }

            for (int i = 0; i < propInfos.Length; i++)
            {
                if (propInfos[i].IsDefined(typeof(LidParamAttribute), true))
                {
                    memberInfoList.Add(propInfos[i]);

                }
            }

            memberInfoList.Sort((x, y) => { return String.CompareOrdinal(x.Name, y.Name); });

            MemberInfo[] getterArr = memberInfoList.ToArray();
            Type[] typeArr = new Type[memberInfoList.Count];
            for (int i = 0; i < memberInfoList.Count; i++)
            {
                if (memberInfoList[i] is PropertyInfo)
                {
                    typeArr[i] = ((PropertyInfo) memberInfoList[i]).PropertyType;
                }
                else
                {
                    typeArr[i] = ((FieldInfo) memberInfoList[i]).FieldType;
                }
            }

            return ((target, msg) =>
            {
                for (int i = 0; i < getterArr.Length; i++)
                {
                    if (getterArr[i] is PropertyInfo)
                    {
                        // The declared member type, not the runtime type, drives serialization, so
                        // a subclass value is written as its declared type.
                        NetSerializers.Serialize(msg, ((PropertyInfo) getterArr[i]).GetValue(target, null), typeArr[i]);
                    }
                    else
                    {
                        NetSerializers.Serialize(msg, ((FieldInfo) getterArr[i]).GetValue(target), typeArr[i]);
                    }
                }
            });
        }
    }
}
