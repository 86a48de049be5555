/*
 * Extension methods that bound a TCP connect by a time limit. Each starts a delay and the connect
 * together and waits for whichever ends first. It then returns, rethrows the connect failure, or
 * throws TcpException when the delay wins, giving the still-pending connect a logging continuation
 * so a later failure is observed.
 */
using CommunityToolkit.Diagnostics;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Sockets;

namespace SolbeZo.Transports;

public static class TcpClientExtensions
{    
    public class TcpException: Exception
    {
        public TcpException(string msg) : base(msg)
        {
        }
    }

    public static async Task ConnectWithTimeout(this TcpClient client, IPAddress host, int port, TimeSpan connectTimeout, Microsoft.Extensions.Logging.ILogger logger)
    {
        Task cancelTask = Task.Delay(connectTimeout);
        Task connectTask = client.ConnectAsync(host, port);

        // Awaiting the finished task itself rethrows a failed connect here, before the checks
        // below run.
        await await Task.WhenAny(connectTask, cancelTask);
        
        if (connectTask.IsCompletedSuccessfully)
            return;
        else if (connectTask.IsFaulted)
            throw connectTask.Exception;
        else if (cancelTask.IsCompleted)
        {
            connectTask.HandleExceptions(logger);
            throw new TcpException("Timed out");
        }

    }

    public static async Task ConnectWithTimeout(this TcpClient client, string host, int port, TimeSpan connectTimeout, CancellationToken ct, Microsoft.Extensions.Logging.ILogger logger)
    {
        // The token cancels the delay as well as the connect. A cancelled delay counts as
        // completed, so cancellation also ends in TcpException.
        Task cancelTask = Task.Delay(connectTimeout, ct);
        Task connectTask = client.ConnectAsync(host, port, ct).AsTask();

        // Only WhenAny is awaited here, so a failed connect reaches the IsFaulted branch and is
        // thrown as its AggregateException.
        await Task.WhenAny(connectTask, cancelTask);
        
        if (connectTask.IsCompletedSuccessfully)
            return;
        else if (connectTask.IsFaulted)
            throw connectTask.Exception;
        else if (cancelTask.IsCompleted)
        {            
            connectTask.HandleExceptions(logger);
            throw new TcpException("Timed out");
        }

    }

    private static void HandleExceptions(this Task task, Microsoft.Extensions.Logging.ILogger logger)
    {
        if (task.IsCompleted)
        {
            if (task.IsFaulted)
                logger.LogDebug(task.Exception , "Some task had faulted");
        }
        else
        {
            // For a connect still pending, the continuation logs only if it later faults.
            task.ContinueWith(t => logger.LogDebug(t.Exception, "Some task had faulted"), TaskContinuationOptions.OnlyOnFaulted);
        }
    }

}
