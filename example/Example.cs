/*
 * Reads a job name and its arguments from the command line, makes every path absolute, calls the
 * matching SoapSignatureNative entry point with a StringBuilder for its message, and prints the
 * returned code followed by that message.
 */
using System;
using System.IO;
using System.Text;

/// <summary>
/// Does the host program's part: calls one SoapSignatureNative entry point with absolute paths (the
/// library makes its own folder the current one) and prints the code and message it returns.
/// </summary>
public class Example
{
    public static int Main(string[] args)
    {
        // The receive job needs a seventh argument, the output folder, and the other jobs need
        // six.
        if (args.Length < 6 || (args[0] == "receive" && args.Length < 7))
        {
            Console.WriteLine("Example send|status|status2|receive isTest modulePath pin serverCertificatePath packageFileOrId [dir]");
            return 1;
        }
        // int.Parse throws on a non-numeric isTest instead of printing the usage line.
        int isTest = int.Parse(args[1]);
        string modulePath = Path.GetFullPath(args[2]);
        string serverCertificatePath = Path.GetFullPath(args[4]);
        StringBuilder message = new StringBuilder();
        int code;
        switch (args[0])
        {
            case "send":
                code = SoapSignatureNative.SendDocumentFile(isTest, modulePath, args[3], serverCertificatePath, Path.GetFullPath(args[5]), ref message);
                break;
            case "status":
                // For status, status2 and receive, args[5] is a package id and is passed unchanged
                // rather than made absolute.
                code = SoapSignatureNative.GetBatchStatus(isTest, modulePath, args[3], serverCertificatePath, args[5], ref message);
                break;
            case "status2":
                code = SoapSignatureNative.GetBatchStatus2(isTest, modulePath, args[3], serverCertificatePath, args[5], ref message);
                break;
            case "receive":
                // The folder always ends in exactly one separator, because TrimEnd removes every
                // trailing separator before one is added: /tmp/out and /tmp/out/ both become
                // /tmp/out/.
                string dir = Path.GetFullPath(args[6]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                code = SoapSignatureNative.ReceiveDocumentFile(isTest, modulePath, args[3], serverCertificatePath, args[5], dir, ref message);
                break;
            default:
                Console.WriteLine("Unknown job: " + args[0]);
                return 1;
        }
        Console.WriteLine(code + " " + message);
        // The program returns 0 whenever a job ran, whatever code the library gave, and returns 1
        // only on usage errors.
        return 0;
    }
}
