// Stand-in for QFramework's ViewController: a MonoBehaviour that is an IController of the program's
// architecture. The architecture is the one the subclass's own public GetArchitecture() returns
// (GameEntry declares it without listing IController); subclasses that list IController again
// implement it themselves.
using System;
using System.Reflection;
using UnityEngine;

namespace QFramework
{
    public class ViewController : MonoBehaviour, IController
    {
        IArchitecture IBelongToArchitecture.GetArchitecture()
        {
            var method = GetType().GetMethod("GetArchitecture", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (method == null || !typeof(IArchitecture).IsAssignableFrom(method.ReturnType))
                throw new InvalidOperationException(GetType().Name + " does not declare GetArchitecture().");
            return ((Func<IArchitecture>)method.CreateDelegate(typeof(Func<IArchitecture>), this))();
        }
    }
}
