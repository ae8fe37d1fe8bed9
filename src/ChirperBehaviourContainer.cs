/*
 * A Unity component that owns a ChirperWrapper while it is enabled. It forwards MessageManager's
 * new-message and messages-updated events, and each frame's Update, to that wrapper. OnDisable
 * detaches the handlers and releases the wrapper.
 */
using ColossalFramework;
using UnityEngine;

public class ChirperBehaviourContainer : MonoBehaviour {
    ChirperWrapper m_Wrapper;

    private void OnEnable()
    {
        // A new wrapper is built on each enable because OnDisable releases the old one and sets it
        // to null; the events are hooked only if MessageManager exists at that moment.
        m_Wrapper = new ChirperWrapper(this);
        if (Singleton<MessageManager>.exists)
        {
            Singleton<MessageManager>.instance.m_newMessages += AddMessage;
            Singleton<MessageManager>.instance.m_messagesUpdated += SynchronizeMessages;
        }
    }

    void Update()
    {
        m_Wrapper.OnChirperExtensionsUpdate();
    }

    void AddMessage(ICities.IChirperMessage message)
    {
        m_Wrapper.OnChirperExtensionsNewMessage(message);
    }

    void SynchronizeMessages()
    {
        m_Wrapper.OnChirperExtensionsMessagesUpdated();
    }

    private void OnDisable()
    {
        if (Singleton<MessageManager>.exists)
        {
            Singleton<MessageManager>.instance.m_newMessages -= AddMessage;
            Singleton<MessageManager>.instance.m_messagesUpdated -= SynchronizeMessages;
        }
        if (m_Wrapper != null)
        {
            m_Wrapper.Release();
            m_Wrapper = null;
        }
    }
}
