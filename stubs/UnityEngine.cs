// Stand-in for the Unity engine: what Launcher calls, in frames played by Engine.Update.
using System.Collections;
using System.Reflection;
using System.Xml.Linq;
using UnityEngine.UIElements;

namespace UnityEngine
{
public static class Engine
{
    internal static double time;
    static List<Coroutine> coroutines = new();

    public static void Update(float deltaTime)
    {
        time += deltaTime;
        foreach (Coroutine coroutine in coroutines.Where(coroutine => coroutine.Due).ToArray())
            coroutine.Step();
        coroutines.RemoveAll(coroutine => coroutine.done);
    }

    internal static Coroutine Run(IEnumerator routine)
    {
        Coroutine coroutine = new Coroutine { routine = routine };
        coroutines.Add(coroutine);
        coroutine.Step();
        return coroutine;
    }
}

public class Coroutine
{
    internal IEnumerator routine;
    internal bool done;
    object current;
    double resumeAt;

    internal bool Due => Engine.time >= resumeAt && (current is not Coroutine other || other.done);

    internal void Step()
    {
        done = !routine.MoveNext();
        current = done ? null : routine.Current;
        resumeAt = current is WaitForSeconds wait ? Engine.time + wait.seconds : 0;
    }
}

public record WaitForSeconds(float seconds);

public class GameObject
{
    List<MonoBehaviour> components = new();

    public T AddComponent<T>() where T : MonoBehaviour, new()
    {
        T component = new T { gameObject = this };
        components.Add(component);
        Engine.Run(component.Starting());
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
}

public class MonoBehaviour
{
    internal GameObject gameObject;

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    internal IEnumerator Starting()
    {
        yield return null;
        // Only a non-public instance Start is found here, so a public Start is never called in
        // this stub, unlike Unity, which calls Start whatever its access.
        GetType().GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public Coroutine StartCoroutine(IEnumerator routine) => Engine.Run(routine);
}

public static class Application
{
    /// <summary>
    /// Unlike Unity, where this is a read-only property, here it is a writable field, set to a
    /// folder under HOME that is created when the class is first used.
    /// </summary>
    public static string persistentDataPath = Directory.CreateDirectory(Environment.GetEnvironmentVariable("HOME") + "/.config/Launcher").FullName;
}

public enum Color { white, yellow }
}

namespace UnityEngine.UIElements
{
public class MouseEnterEvent { }
public class MouseLeaveEvent { }
public class ClickEvent { }

public class Style { public Color color; }

public class VisualElement
{
    public string name;
    public Style style = new();
    public bool enabledSelf = true;
    internal List<VisualElement> children = new();
    event Action<object> callbacks;

    public ScheduledItem schedule => new();

    public T Q<T>(string name) where T : VisualElement
        => children.Select(child => child is T match && (name == null || name == child.name) ? match : child.Q<T>(name)).OfType<T>().FirstOrDefault();

    public void SetEnabled(bool value) => enabledSelf = value;

    public void RegisterCallback<T>(Action<T> callback) => callbacks += evt => { if (evt is T typed) callback(typed); };

    public void SendEvent(object evt) => callbacks?.Invoke(evt);
}

public class ScheduledItem
{
    long interval;

    public ScheduledItem Execute(Action action)
    {
        Engine.Run(Repeat(action));
        return this;
    }

    IEnumerator Repeat(Action action)
    {
        while (true)
        {
            action();
            yield return new WaitForSeconds(interval / 1000f);
        }
    }

    public ScheduledItem Every(long ms)
    {
        interval = ms;
        return this;
    }
}

public class TextElement : VisualElement { public string text; }

public class Label : TextElement { }

public class Button : TextElement
{
    public event Action clicked;

    public Button() => RegisterCallback<ClickEvent>(evt => { if (enabledSelf) clicked?.Invoke(); });
}

public class ProgressBar : VisualElement
{
    public float value;

    public ProgressBar() => children.Add(new Label());
}

public class UIDocument : MonoBehaviour
{
    public string uxmlPath;
    VisualElement root;

    public VisualElement rootVisualElement => root ??= Build(XElement.Load(uxmlPath));

    static VisualElement Build(XElement xml)
    {
        VisualElement element = (VisualElement)Activator.CreateInstance(Type.GetType("UnityEngine.UIElements." + xml.Name.LocalName) ?? typeof(VisualElement));
        element.name = (string)xml.Attribute("name");
        if (element is TextElement textElement) textElement.text = (string)xml.Attribute("text");
        element.children.AddRange(xml.Elements().Select(Build));
        return element;
    }
}
}

namespace UnityEngine.Networking
{
public class UnityWebRequest : IDisposable
{
    public enum Result { InProgress, Success, ConnectionError, ProtocolError }

    static HttpClient client = new();
    string url;
    long length;
    MemoryStream received = new();

    public Result result;
    public DownloadHandler downloadHandler = new();
    public float downloadProgress => length > 0 ? (float)received.Length / length : 0;

    public static UnityWebRequest Get(string url)
        => new() { url = Environment.GetEnvironmentVariable("LAUNCHER_SERVER") is string server ? server + new Uri(url).AbsolutePath : url };

    public UnityWebRequestAsyncOperation SendWebRequest() => new() { task = Task.Run(Download) };

    async Task Download()
    {
        try
        {
            using HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            length = response.Content.Headers.ContentLength ?? 0;
            await response.Content.CopyToAsync(received);
            downloadHandler.data = received.ToArray();
            result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
        }
        catch
        {
            result = Result.ConnectionError;
        }
    }

    public void Dispose() => received.Dispose();
}

public class UnityWebRequestAsyncOperation
{
    internal Task task;
    public bool isDone => task.IsCompleted;
}

public class DownloadHandler
{
    public byte[] data;
    public string text => System.Text.Encoding.UTF8.GetString(data);
}
}
