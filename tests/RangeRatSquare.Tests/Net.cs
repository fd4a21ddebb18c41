using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace RangeRatSquare.Tests;

/// <summary>RangeRat's side for the tests: a loopback listener on a port that the system picks.</summary>
internal static class Net
{
    public static (TcpListener Listener, Settings Settings) Listen()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return (listener, new Settings { RangeRatPort = ((IPEndPoint)listener.LocalEndpoint).Port });
    }

    public static Task<TcpClient> Accept(TcpListener listener) => Within(listener.AcceptTcpClientAsync());

    /// <summary>The task's result within 10 s, so what never comes fails the test instead of hanging the run.</summary>
    public static async Task<T> Within<T>(Task<T> task)
    {
        Assert.Same(task, await Task.WhenAny(task, Task.Delay(10000)));
        return task.Result;
    }

    public static Task Write(NetworkStream stream, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        return stream.WriteAsync(bytes, 0, bytes.Length);
    }

    public static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }
}
