// Stand-in for UnityEngine.ScriptableObject (the engine is not available here).
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        // Made with Awake and OnEnable called, as Unity does.
        public static ScriptableObject CreateInstance(Type type)
        {
            var made = (ScriptableObject)Activator.CreateInstance(type, true);
            foreach (string message in new[] { "Awake", "OnEnable" })
                MonoBehaviour.Message(type, message)?.Invoke(made, null);
            return made;
        }
    }
}
