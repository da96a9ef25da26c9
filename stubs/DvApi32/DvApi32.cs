// Stand-in für die Tobit David API (DvApi32): ein Archiv ist ein Verzeichnis, jedes Unterverzeichnis eine E-Mail,
// jede Datei darin ein Anhang.
using System;
using System.Collections;
using System.IO;
using System.Linq;

namespace DvApi32
{
    public enum DvLoginOptions
    {
        loShowNTAuthenticationButton
    }

    public class DavidAPIClass
    {
        public DvLoginOptions LoginOptions { get; set; }

        public Account Logon(string server, string user, string password, string arg1, string arg2, string arg3)
        {
            if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(user))
                throw new UnauthorizedAccessException("Anmeldung an Tobit David abgelehnt: Server und Benutzer sind nötig.");
            return new Account();
        }
    }

    public class Account
    {
        public Archive GetArchive(string path)
        {
            if (!Directory.Exists(path))
                throw new DirectoryNotFoundException("Das Archiv \"" + path + "\" existiert nicht.");
            return new Archive(path);
        }
    }

    public class Archive
    {
        private readonly string _folder;

        internal Archive(string folder)
        {
            _folder = folder;
        }

        public IEnumerable GetArchiveEntries(string Query)
        {
            return Directory.GetDirectories(_folder).Select(folder => new MessageItem2(folder)).ToList();
        }
    }

    public class MessageItem2
    {
        private readonly string _folder;

        internal MessageItem2(string folder)
        {
            _folder = folder;
        }

        public IEnumerable Attachments => Directory.GetFiles(_folder).Select(file => new Attachment(file)).ToList();
    }

    public class Attachment
    {
        internal Attachment(string path)
        {
            _Path = path;
        }

        public string _Path { get; }
        public string FileName => Path.GetFileName(_Path);

        public void CopyOut(string folder, string name)
        {
            File.Copy(_Path, Path.Combine(folder, name));
        }
    }
}
