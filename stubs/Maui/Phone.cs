// Stand-in for the phone itself, used by the host that plays it (the example, the tests): its main
// thread, its screen (what the stand-ins show is printed and kept in Log) and the user's answers to
// alerts and action sheets. Not a MAUI API.
namespace Maui.StandIns;

public static class Phone
{
    static readonly MainThreadContext Context = new();

    /// <summary>What the user answers to the next alerts and action sheets; with none left, the cancel choice.</summary>
    public static Queue<string> Answers { get; } = new();

    /// <summary>Everything the stand-ins printed.</summary>
    public static List<string> Log { get; } = new();

    public static void Print(string text)
    {
        lock (Log)
            Log.Add(text);
        Console.WriteLine(text);
    }

    /// <summary>The user's answer to an alert, given after a moment spent reading it.</summary>
    internal static async Task<string> AnswerAsync(string cancel)
    {
        string answer;
        lock (Answers)
            answer = Answers.Count > 0 ? Answers.Dequeue() : cancel;
        await Task.Delay(50);
        return answer;
    }

    /// <summary>Makes the calling thread play the phone's main thread: continuations run one at a time.</summary>
    public static void StartMainThread() => SynchronizationContext.SetSynchronizationContext(Context);

    /// <summary>Waits until the app's async work on the main thread (async void handlers included) has ended.</summary>
    public static async Task IdleAsync(int timeoutMs = 30000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        var idleSince = DateTime.UtcNow;
        while (DateTime.UtcNow < end)
        {
            await Task.Delay(20).ConfigureAwait(false);
            if (Context.Pending > 0)
                idleSince = DateTime.UtcNow;
            else if ((DateTime.UtcNow - idleSince).TotalMilliseconds >= 100)
                return;
        }

        throw new TimeoutException("The app is still busy.");
    }

    sealed class MainThreadContext : SynchronizationContext
    {
        readonly object _gate = new();
        int _pending;

        public int Pending => Volatile.Read(ref _pending);

        public override void OperationStarted() => Interlocked.Increment(ref _pending);

        public override void OperationCompleted() => Interlocked.Decrement(ref _pending);

        public override void Post(SendOrPostCallback d, object state)
        {
            OperationStarted();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                lock (_gate)
                {
                    SetSynchronizationContext(this);
                    try
                    {
                        d(state);
                    }
                    catch (Exception e)
                    {
                        Print($"Crash: {e}");
                    }
                    finally
                    {
                        OperationCompleted();
                    }
                }
            });
        }

        public override void Send(SendOrPostCallback d, object state) => d(state);

        public override SynchronizationContext CreateCopy() => this;
    }
}
