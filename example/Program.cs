// The host: runs the Launcher, prints its view, takes enter, leave and click.
using UnityEngine;
using UnityEngine.UIElements;

public static class Program
{
    public static (ProgressBar, Button) StartLauncher()
    {
        GameObject host = new();
        UIDocument document = host.AddComponent<UIDocument>();
        document.uxmlPath = AppContext.BaseDirectory + "src/Launcher.uxml";
        host.AddComponent<Launcher>();
        return (document.rootVisualElement.Q<ProgressBar>("ProgressBar"), document.rootVisualElement.Q<Button>("ActionButton"));
    }

    static void Main()
    {
        (ProgressBar progressBar, Button actionButton) = StartLauncher();
        // Reading on a worker task lets the frame loop keep running while no line has been typed.
        Task<string> typed = Task.Run(Console.ReadLine);
        // Each pass is one frame: sleep 20 ms, then advance the engine by the same 0.02 s.
        for (string shown = null; ; Thread.Sleep(20))
        {
            Engine.Update(0.02f);
            // A null result means input has ended; the task is then not restarted, so later frames
            // only redraw.
            if (typed.IsCompleted && typed.Result != null)
            {
                actionButton.SendEvent(typed.Result switch { "enter" => new MouseEnterEvent(), "leave" => new MouseLeaveEvent(), "click" => new ClickEvent(), _ => null });
                typed = Task.Run(Console.ReadLine);
            }
            string view = $"{progressBar.Q<Label>(null).text} {progressBar.value:0}% | {actionButton.text} enabled={actionButton.enabledSelf} color={actionButton.style.color}";
            // Prints only when the view differs from the last printed one, so idle frames stay
            // silent.
            if (view != shown) Console.WriteLine(shown = view);
        }
    }
}
