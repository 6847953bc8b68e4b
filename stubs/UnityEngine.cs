// Stand-in for the Unity engine, which can't be had here: only the members that AndroidPatcher and the
// example call, behaving as Unity does where the script depends on it. The Android classes answer from the
// device stand-in (AndroidDevice.cs); a void CallStatic runs the game's Java plugin in a real JVM.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;

namespace UnityEngine {
    public class Object {
    }

    public class MonoBehaviour : Object {
        private static readonly List<Coroutine> running = new List<Coroutine>();

        // runs the routine up to its first yield at once; the rest runs frame by frame in StepFrame
        public Coroutine StartCoroutine(IEnumerator routine) {
            Coroutine coroutine = new Coroutine(routine);
            if(!coroutine.Step())
                running.Add(coroutine);
            return coroutine;
        }

        // one frame: resumes every running coroutine that waits for no other; false once none is left
        public static bool StepFrame() {
            foreach(Coroutine coroutine in running.ToArray())
                if(coroutine.Step())
                    running.Remove(coroutine);
            return running.Count > 0;
        }
    }

    public sealed class Coroutine {
        private readonly IEnumerator routine;
        private Coroutine waitingFor;
        private bool done;

        internal Coroutine(IEnumerator routine) {
            this.routine = routine;
        }

        // resumes the routine unless it waits for an unfinished coroutine; true once it has ended
        internal bool Step() {
            if(waitingFor != null && !waitingFor.done)
                return false;
            done = !routine.MoveNext();
            waitingFor = done ? null : routine.Current as Coroutine;
            return done;
        }
    }

    public class GameObject : Object {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private readonly List<MonoBehaviour> components = new List<MonoBehaviour>();
        public string name;

        public GameObject(string name) {
            this.name = name;
            objects.Add(this);
        }

        public static GameObject Find(string name) {
            return objects.Find(o => o.name == name);
        }

        // creates the component and runs its Awake
        public T AddComponent<T>() where T : MonoBehaviour, new() {
            T component = new T();
            components.Add(component);
            // Only Awake is called here; Unity also sends Start, Update and the other messages on
            // later frames.
            MethodInfo awake = typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if(awake != null)
                awake.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() where T : MonoBehaviour {
            return components.Find(c => c is T) as T;
        }
    }

    public class TextAsset : Object {
        public string text { get; private set; }

        public TextAsset(string text) {
            this.text = text;
        }
    }

    public static class Resources {
        // the Resources folder that the build copies beside its output
        public static string folder = Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object {
            // Only a .json file is found here; Unity also loads .txt, .bytes and other text files
            // as TextAsset.
            string file = Path.Combine(folder, path + ".json");
            return File.Exists(file) ? new TextAsset(File.ReadAllText(file)) as T : null;
        }
    }

    public static class Application {
        public static string persistentDataPath { get; set; }
    }

    public static class Time {
        /// <summary>
        /// This clock starts when Time is first used, not at startup as in Unity.
        /// </summary>
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup {
            get { return (float)clock.Elapsed.TotalSeconds; }
        }
    }

    public static class Mathf {
        public static int Min(int a, int b) {
            return a < b ? a : b;
        }
    }

    public static class Debug {
        public static void Log(object message) {
            Console.WriteLine(message);
        }

        public static void LogError(object message) {
            Console.Error.WriteLine(message);
        }
    }

    public class AndroidJavaObject : IDisposable {
        protected readonly string className;
        private readonly object[] args;

        public AndroidJavaObject(string className, params object[] args) {
            this.className = className;
            this.args = args;
        }

        public T Call<T>(string methodName, params object[] args) {
            // The arguments of the call are ignored and the constructor's are passed instead;
            // Unity hands the call's own to Java.
            return (T)AndroidDevice.Answer(className, methodName, this.args);
        }

        public T Get<T>(string fieldName) {
            return (T)AndroidDevice.Answer(className, fieldName, args);
        }

        public void Dispose() {
        }
    }

    public class AndroidJavaClass : AndroidJavaObject {
        public AndroidJavaClass(string className) : base(className) {
        }

        public T CallStatic<T>(string methodName, params object[] args) {
            return Call<T>(methodName, args);
        }

        public T GetStatic<T>(string fieldName) {
            return Get<T>(fieldName);
        }

        // the Java plugins and the bridge that calls them (stubs/AndroidJavaBridge.java)
        public static string classPath = Path.Combine(AppContext.BaseDirectory, "plugins.jar") + ":/usr/share/java/commons-compress.jar";

        // runs the static method in a JVM; returns when it returns, while its callbacks to the proxies among args
        // go on arriving on another thread
        public void CallStatic(string methodName, params object[] args) {
            ProcessStartInfo start = new ProcessStartInfo("java") { RedirectStandardOutput = true };
            foreach(string word in new[] { "-cp", classPath, "AndroidJavaBridge", className, methodName })
                start.ArgumentList.Add(word);
            foreach(object arg in args)
                start.ArgumentList.Add(arg is AndroidJavaProxy ? ((AndroidJavaProxy)arg).javaInterface : arg.ToString());
            Process java = Process.Start(start);
            string result = null;
            ManualResetEventSlim returned = new ManualResetEventSlim();
            new Thread(() => {
                string line;
                while((line = java.StandardOutput.ReadLine()) != null) {
                    string[] words = line.Split('\t');
                    if(words[0] == "return" || words[0] == "throw") {
                        result = line;
                        returned.Set();
                    }
                    else
                        ((AndroidJavaProxy)args[int.Parse(words[0])]).Invoke(words[1], words[2..]);
                }
                returned.Set();
            }).Start();
            returned.Wait();
            if(result != "return")
                throw new Exception(className + "." + methodName + ": " + (result ?? "no answer from java"));
        }
    }

    public class AndroidJavaProxy {
        public readonly string javaInterface;

        public AndroidJavaProxy(string javaInterface) {
            this.javaInterface = javaInterface;
        }

        // as Unity does: calls this proxy's own method of that name, whatever its access, with the arguments
        // converted to its parameter types
        internal void Invoke(string methodName, string[] args) {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[parameters.Length];
            for(int i = 0; i < values.Length; i++)
                values[i] = Convert.ChangeType(args[i], parameters[i].ParameterType, CultureInfo.InvariantCulture);
            method.Invoke(this, values);
        }
    }
}
