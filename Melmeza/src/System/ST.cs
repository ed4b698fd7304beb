/*
 * Gives each type T shared instances created by its parameterless constructor. GetObj keeps a
 * keyed registry under a lock: it creates the instance on the first request for a key and returns
 * the same one afterwards. Obj to Obj5 are five separate lazily created slots, independent of the
 * registry. Because the fields are static in a generic class, each closed type such as ST<Foo> has
 * its own registry, lock and slots.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace System {
	public class ST<T> where T :new() {

        /// <summary>
        /// Public, and this class never removes entries from it.
        /// </summary>
        public static Dictionary<string, T> dic = new Dictionary<string, T>();

	    static object lockobj = new object();

        public static T GetObj(string key)
        {
	        lock (lockobj)
	        {
	            if (!dic.ContainsKey(key))
	            {
	                T o = new T();
	                dic.Add(key, o);
	                return o;
	            }
	            else
	            {
	                return dic[key];
	            }
	        }
	    }

        private static T _o = default(T);

        public static T Obj
        {
            get
            {
                // For a reference type T, the first read creates the instance and later reads
                // return the same one.
                if (_o == null) _o = new T();
                return _o;
            }
        }

        private static T _o2 = default(T);

        public static T Obj2
        {
            get
            {
                if (_o2 == null) _o2 = new T();
                return _o2;
            }
        }

        private static T _o3 = default(T);

        public static T Obj3
        {
            get
            {
                if (_o3 == null) _o3 = new T();
                return _o3;
            }
        }

	    private static T _o4 = default(T);

        public static T Obj4
        {
            get
            {
                if (_o4 == null) _o4 = new T();
                return _o4;
            }
        }
        private static T _o5 = default(T);

        public static T Obj5
        {
            get
            {
                if (_o5 == null) _o5 = new T();
                return _o5;
            }
        }
    }
}
