/*
 * Lazily creates one hidden GameObject that survives scene loads and carries this component. Code
 * that is not a MonoBehaviour, such as ResponseBase, can start coroutines on it.
 */
using System.Collections;
using UnityEngine;

namespace Locus.NetMessage
{
    public class UnityCoroutine : MonoBehaviour
    {
        static UnityCoroutine instance;

        public static Coroutine Start(IEnumerator ienumrator)
        {
            if (instance == null) init();
            return instance.StartCoroutine(ienumrator);
        }

        public static void init()
        {
            // Unity's bool conversion treats a destroyed component as missing, so a fresh object
            // is created then.
            if (instance)
            {
                return;
            }
            instance = new GameObject(typeof(UnityCoroutine).Name).AddComponent<UnityCoroutine>();
            DontDestroyOnLoad(instance.gameObject);
            instance.gameObject.hideFlags = HideFlags.HideInHierarchy;
        }
    }
}
