using System;
namespace BrineLin{public sealed class DriveFile{public string Id,Name,MimeType,LocalPath;public long Size;public DateTime? Time;public DateTime? ModifiedTime{set{Time=value;}}public bool Folder=>MimeType=="application/vnd.google-apps.folder";}}
