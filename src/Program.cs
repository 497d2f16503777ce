using System;

namespace HTTP2GA
{
    class Program
    {
        static void Main(string[] args)
        {
           Analytics ga = new Analytics();
           String host = "www.app-site.example";
           String GAacc = "UA-XXXXXXXX-X";
           // Exactly three arguments are needed; with any other count nothing is sent and the
           // program exits silently.
           if(args.Length==3) ga.ALUGAReport(args[0],args[1],args[2], 1, host, GAacc);
        }
    }
}
