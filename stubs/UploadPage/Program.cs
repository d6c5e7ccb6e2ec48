// Stand-in for the crash report upload page, a server that can't be had here. Bound to 127.0.0.1
// on the port it is given, it takes the multipart post of MiniDumpHandler (also in the absolute
// form that a proxy receives), saves the message (T1, S1, M1) as message.txt and the files F1 and
// F2 under their N1 and N2 names into the folder it is given, and answers 200.
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace UploadPage
{
  internal class Program
  {
    static void Main(string[] args)
    {
      if (args.Length < 2)
      {
        Console.WriteLine("Syntax: UploadPage <port> <folder>");
        return;
      }
      string strFolder = Directory.CreateDirectory(args[1]).FullName;

      WebApplication objApp = WebApplication.Create();
      objApp.Urls.Add("http://127.0.0.1:" + args[0]);
      objApp.MapPost("/{**path}", async (HttpRequest objRequest) =>
      {
        IFormCollection objForm = await objRequest.ReadFormAsync();
        File.WriteAllText(Path.Combine(strFolder, "message.txt"),
                          "To: " + objForm["T1"] + "\nSubject: " + objForm["S1"] + "\n\n" + objForm["M1"]);
        await SaveFile(objForm.Files["F1"], Path.Combine(strFolder, Path.GetFileName(objForm["N1"].ToString())));
        await SaveFile(objForm.Files["F2"], Path.Combine(strFolder, Path.GetFileName(objForm["N2"].ToString())));
        Console.WriteLine("Report saved to " + strFolder);
        return "Your message has been sent";
      });
      objApp.Run();
    }

    static async Task SaveFile(IFormFile objFile, string strPath)
    {
      using (FileStream objStream = File.Create(strPath))
        await objFile.CopyToAsync(objStream);
    }
  }
}
