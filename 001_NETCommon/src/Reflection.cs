/*
 * Reads and writes properties and calls methods on a wrapped object by name, through reflection.
 */
using System;
using System.Reflection;

namespace NETCommon
{
	public class Reflection
	{
        object instance;
        Type type;
        /// <summary>
        /// instance must not be null, because GetType is called on it.
        /// </summary>
        public Reflection(object instance)
		{
            this.instance = instance;
            this.type = instance.GetType();
        }

        /// <summary>
        /// Property names match case-insensitively and may be non-public. CallMethod below finds
        /// only public methods whose names match exactly.
        /// </summary>
        public object this[string name]
		{
		  get 
			{
		    return type.InvokeMember(name, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.GetProperty | BindingFlags.NonPublic | BindingFlags.Public, null, instance, new object[]{});
		}
		  set 
			{
		    type.InvokeMember(name, BindingFlags.IgnoreCase| BindingFlags.Instance | BindingFlags.SetProperty | BindingFlags.NonPublic | BindingFlags.Public, null, instance, new object[]{value});
        	}
		}

		public object CallMethod(string method, params object[] pars)
		{
            return type.InvokeMember(method, BindingFlags.Instance | BindingFlags.InvokeMethod | BindingFlags.Public, null, instance, pars);
		}
		
		
	}
}
