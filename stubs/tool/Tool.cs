// Stand-in for the Android app that an emulator opens from an .apk on Windows: appends the path it was
// started as and the link it was given to opened.txt in the launcher's BrineLin folder.
using System; using System.IO;
static class Tool{static void Main(string[] args){File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BrineLin","opened.txt"),typeof(Tool).Assembly.Location+" "+string.Join(" ",args)+Environment.NewLine);}}
