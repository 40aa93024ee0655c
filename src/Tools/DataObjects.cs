using System;

namespace Calmebex.ServiceLibrary.Tools
{
    //container class, for returning a result and a content type through a single interface
    public class SPARQLResponse<S,T>
    {
        /// <summary>
        /// Pairs a parsed result with the content type it came in.
        /// </summary>
        public S result;
        public T contentType;

        public SPARQLResponse(S result, T contentType)
        {
            this.result = result;
            this.contentType = contentType;
        }
    }

    //container class, for returning multiple results throug multiple requests
    public class Tuple<S, T>
    {
        public S s;
        public T t;

        public Tuple(S s, T t)
        {
            this.s = s;
            this.t = t;
        }

        /// <summary>
        /// s and t must be non-null. Equality uses both members' own Equals, consistent with
        /// GetHashCode.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is Tuple<S, T>))
                return false;

            Tuple<S, T> other = (Tuple<S, T>)obj;

            return s.Equals(other.s) && t.Equals(other.t);
        }

        public override int GetHashCode()
        {
            // A summed hash, so (a,b) and (b,a) collide when S and T are the same type.
            return s.GetHashCode() + t.GetHashCode();
        }


        public override string ToString()
        {
            return "(" + s.ToString() + "," + t.ToString() + ")";
        }
    }

}
