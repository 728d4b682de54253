using System;
using System.Diagnostics;
using System.Threading;
using System.Text;
using NLog;
using RENRILIO.Webtop;

/// <summary>
/// Reads the daemon's standard output as frames: a 4-byte length, then a UTF-8 body. Handlers are
/// raised once per frame on the receiver thread.
/// </summary>
class Reciever
{
    public class ResponseFromDaemon : System.EventArgs
    {
        public String ResponseData { get; set; }
    }
    public event System.EventHandler eventHandlerMainThread;
    private Thread receiverThread;

    public Process deamon;

    public void Start()
    {
        if (receiverThread == null)
        {
            // The thread is created once. Calling Start a second time throws, because a thread
            // cannot be restarted.
            receiverThread = new Thread(new ThreadStart(recieveResponse));
        }
        // This must be set before Thread.Start; afterwards it throws.
        receiverThread.SetApartmentState(System.Threading.ApartmentState.STA);
        // A background thread does not keep the process alive.
        receiverThread.IsBackground = true;
        receiverThread.Start();

    }
    private void recieveResponse()
    {
        // deamon must be assigned before Start. Otherwise the thread ends at once.
        if (deamon == null)
        {
            return;
        }
        try
        {
            while (true)
            {
                byte[] lenghtBuffer = new byte[4];
                int lenghtRead = 0;
                // The length can arrive in pieces. End of stream before 4 bytes ends the loop.
                while (lenghtRead < 4)
                {
                    int read = deamon.StandardOutput.BaseStream.Read(lenghtBuffer, lenghtRead, 4 - lenghtRead);
                    if (read <= 0)
                    {
                        break;
                    }
                    lenghtRead += read;
                }
                if (lenghtRead < 4) break;
                // Uses the machine's byte order. On little-endian hardware, bytes 05 00 00 00 read
                // as 5.
                int responseLength = BitConverter.ToInt32(lenghtBuffer, 0);
                RENRILIO.Webtop.ContentTransferLogger.getLogger().info("got the response with length: " + responseLength);
                byte[] buffer = new byte[responseLength];
                int totalRead = 0;
                while (totalRead < responseLength)
                {
                    int read = deamon.StandardOutput.BaseStream.Read(buffer, totalRead, responseLength - totalRead);
                    if (read <= 0)
                    {
                        break;
                    }
                    totalRead += read;
                }
                string response = System.Text.Encoding.UTF8.GetString(buffer);
                RENRILIO.Webtop.ContentTransferLogger.getLogger().info("response: " + response);
                ResponseFromDaemon t = new ResponseFromDaemon();
                t.ResponseData = response;
                if (eventHandlerMainThread != null)
                {
                    eventHandlerMainThread(this, t);
                }
            }

        }
        catch (Exception e)
        {
            // Any exception ends the receive loop for good.
            RENRILIO.Webtop.ContentTransferLogger.getLogger().error("Exception while recieving the message from deamon: ", e);
        }

    }

}
