// Stand-in for Unity's UnityEvent (UnityEngine.Events) and the pointer handlers of UnityEngine.EventSystems.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public enum UnityEventCallState
    {
        Off = 0,
        EditorAndRuntime = 1,
        RuntimeOnly = 2
    }

    public abstract class UnityEventBase
    {
        // A call saved with the scene, which can be switched off.
        private sealed class PersistentCall
        {
            internal UnityAction Call;
            internal UnityEventCallState State;
        }

        private readonly List<PersistentCall> persistentCalls = new List<PersistentCall>();
        internal readonly List<UnityAction> listeners = new List<UnityAction>();

        public int GetPersistentEventCount() => persistentCalls.Count;

        public void SetPersistentListenerState(int index, UnityEventCallState state)
        {
            persistentCalls[index].State = state;
        }

        // Stands for a call saved with the scene; the game's stand-in and the host add them.
        public void AddPersistentListener(UnityAction call)
        {
            persistentCalls.Add(new PersistentCall { Call = call, State = UnityEventCallState.RuntimeOnly });
        }

        // Removes the runtime listeners only, never the persistent calls.
        public void RemoveAllListeners()
        {
            listeners.Clear();
        }

        internal void InvokeAll()
        {
            foreach (PersistentCall persistent in persistentCalls.ToArray())
            {
                if (persistent.State != UnityEventCallState.Off)
                {
                    persistent.Call();
                }
            }

            foreach (UnityAction listener in listeners.ToArray())
            {
                listener();
            }
        }

        // A copy for a cloned object: a persistent call on an object of the cloned tree calls its clone.
        internal UnityEventBase Clone(Dictionary<Object, Object> map)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            foreach (PersistentCall persistent in persistentCalls)
            {
                UnityAction call = persistent.Call;
                if (call.Target is Object target && map.TryGetValue(target, out Object twin))
                {
                    call = (UnityAction)Delegate.CreateDelegate(typeof(UnityAction), twin, call.Method);
                }

                copy.persistentCalls.Add(new PersistentCall { Call = call, State = persistent.State });
            }

            copy.listeners.AddRange(listeners);
            return copy;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public void Invoke()
        {
            InvokeAll();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
    }

    public interface IPointerEnterHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }
}
