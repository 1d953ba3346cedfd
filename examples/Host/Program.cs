// Example host: does the simulator host's part and no more. It creates socratesSOAP and socrates,
// sends each request file named on its command line in order (.xml through sendSOAPMessage,
// .json through sendSocratesMessage) with a callback, prints each reply as the callback delivers
// it, and then stays alive until a line arrives on standard input or input ends, so that work a
// login started in the background can finish. Run it from the folder that holds Data\.
using System;
using System.IO;
using System.Threading;
using TelviRel;

class Program
{
    static void Main(string[] args)
    {
        socratesSOAP soap = new socratesSOAP();
        socrates json = new socrates();
        foreach (string file in args)
        {
            string message = File.ReadAllText(file);
            using (ManualResetEventSlim replied = new ManualResetEventSlim())
            {
                SocratesRequestCompleted callback = reply => { Console.WriteLine(reply); replied.Set(); };
                // Each instance keeps one pending request, so the next is sent after this reply.
                if (Path.GetExtension(file) == ".json") json.sendSocratesMessage(message, callback);
                else soap.sendSOAPMessage(message, callback);
                replied.Wait();
            }
        }
        Console.In.ReadLine();
    }
}
