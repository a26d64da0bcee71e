/*
 * Typed handles for requests that return one to five values. Each constructor fills retVal with
 * the expected Type of each result, in order. On a successful reply ResponseBase.Received replaces
 * each slot with a value read as that Type. The Result getters are only meaningful after that.
 */
using Lidgren.Network;

namespace Locus.NetMessage
{
    public class Response<T> : ResponseBase
    {
        public Response(NetConnection conn) : base(conn)
        {
            // Slot 0 holds the Type to read until a successful reply replaces it with the value.
            retVal = new object[] { typeof(T) };
        }
        /// <summary>
        /// Before a successful reply the slot still holds a Type, so this cast throws unless T is
        /// object or Type.
        /// </summary>
        public T Result { get { return (T)retVal[0]; } }
    }

    public class Response<T1, T2> : ResponseBase
    {
        public Response(NetConnection conn) : base(conn)
        {
            // Slots are filled in order, so T1 must match the first value the reply carries.
            retVal = new object[] { typeof(T1), typeof(T2) };
        }
        public T1 Result1 { get { return (T1)retVal[0]; } }
        public T2 Result2 { get { return (T2)retVal[1]; } }
    }

    public class Response<T1, T2, T3> : ResponseBase
    {
        public Response(NetConnection conn) : base(conn)
        {
            retVal = new object[] { typeof(T1), typeof(T2), typeof(T3) };
        }
        public T1 Result1 { get { return (T1)retVal[0]; } }
        public T2 Result2 { get { return (T2)retVal[1]; } }
        public T3 Result3 { get { return (T3)retVal[2]; } }
    }

    public class Response<T1, T2, T3, T4> : ResponseBase
    {
        public Response(NetConnection conn) : base(conn)
        {
            retVal = new object[] { typeof(T1), typeof(T2), typeof(T3), typeof(T4) };
        }
        public T1 Result1 { get { return (T1)retVal[0]; } }
        public T2 Result2 { get { return (T2)retVal[1]; } }
        public T3 Result3 { get { return (T3)retVal[2]; } }
        public T4 Result4 { get { return (T4)retVal[3]; } }
    }

    public class Response<T1, T2, T3, T4, T5> : ResponseBase
    {
        public Response(NetConnection conn) : base(conn)
        {
            retVal = new object[] { typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5) };
        }
        public T1 Result1 { get { return (T1)retVal[0]; } }
        public T2 Result2 { get { return (T2)retVal[1]; } }
        public T3 Result3 { get { return (T3)retVal[2]; } }
        public T4 Result4 { get { return (T4)retVal[3]; } }
        public T5 Result5 { get { return (T5)retVal[4]; } }
    }
}
