// Stand-in for Unity's JNI bridge (AndroidJavaClass, AndroidJavaObject) and for the Android side it reaches:
// the game's activity behind com.unity3d.player.UnityPlayer.currentActivity and the FN SDK's FNConfig.
// No Java runs here: a Java class name maps to the class of the same full name below.
using System;
using UnityEngine;

namespace UnityEngine
{
    public class AndroidJavaObject
    {
        protected readonly Type m_type;
        protected readonly object m_object;

        internal AndroidJavaObject(Type type, object obj)
        {
            m_type = type;
            m_object = obj;
        }

        public void Call(string methodName, params object[] args)
        {
            m_type.GetMethod(methodName).Invoke(m_object, args);
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(typeof(AndroidJavaClass).Assembly.GetType(className, true), null)
        {
        }

        public T GetStatic<T>(string fieldName)
        {
            object value = m_type.GetField(fieldName).GetValue(null);
            if (typeof(T) == typeof(AndroidJavaObject))
            {
                value = new AndroidJavaObject(value.GetType(), value);
            }
            return (T)value;
        }
    }
}

namespace com.unity3d.player
{
    public class UnityPlayer
    {
        public static readonly object currentActivity = new GameActivity();
    }

    /// <summary>
    /// The game's activity. Its checkUpdate answers as the SDK does when no new app version is out.
    /// </summary>
    public class GameActivity
    {
        private string m_callbackObjectName;
        private bool m_debug;

        public void setAndroidCallbackUnityObjectName(string name)
        {
            m_callbackObjectName = name;
        }

        public void setDebug(string debug)
        {
            m_debug = bool.Parse(debug);
        }

        public void checkUpdate()
        {
            if (m_debug)
            {
                Debug.Log("[GameActivity] checkUpdate: onNotNewVersion");
            }
            string callbackObjectName = m_callbackObjectName;
            EngineLoop.s_nextFrame.Add(() => GameObject.Find(callbackObjectName)?.SendMessage("AndroidCheckUpdate", "onNotNewVersion"));
        }
    }
}

namespace com.ssjj.fnsdk.platform
{
    public class FNConfig
    {
        public static string fn_platformId = "1";
        public static string fn_gameId = "1";
    }
}
