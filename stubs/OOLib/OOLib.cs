// Stand-in for the OOLib office-suite bridge, which no package registry serves. It holds only the
// members that RTFOO2MySwordHTML calls and hands the work on to LibreOffice: storing a loaded
// document runs `soffice --headless --convert-to` (Debian package libreoffice-writer-nogui).
using System;
using System.Diagnostics;
using System.IO;

namespace OOLib
{
    public enum FrameSearchFlag { None }

    public class PropertyValue
    {
        public string Name;
        public object Value;
    }

    public class CoreReflection
    {
        public PropertyValue CreateProperty(string name, object value)
        {
            return new PropertyValue { Name = name, Value = value };
        }
    }

    public class ServiceManager : IDisposable
    {
        public static ServiceManager Instance { get; private set; }
        public CoreReflection CoreReflection { get; } = new CoreReflection();
        public bool IsDisposed { get; private set; }

        public ServiceManager()
        {
            Instance = this;
        }

        public Desktop CreateDesktop()
        {
            return new Desktop();
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }

    public class Desktop : IDisposable
    {
        public bool IsDisposed { get; private set; }

        public T LoadComponentFromFile<T>(string fileName, string targetFrame, FrameSearchFlag searchFlags, bool hidden) where T : TextDocument, new()
        {
            if (!File.Exists(fileName)) throw new FileNotFoundException("Source file could not be loaded", fileName);
            return new T { Source = fileName };
        }

        // each conversion is a process of its own, so no office process is left to end
        public void Terminate()
        {
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }

    public class TextDocument
    {
        internal string Source;
        public bool IsDisposed { get; private set; }

        // writes the document to fileName through the filter named by the FilterName property;
        // exported images are left beside it under the names that the output refers to
        public void StoreAsFileName(string fileName, PropertyValue[] properties)
        {
            string filter = null;
            bool overwrite = false;
            foreach (var property in properties)
            {
                if (property.Name == "FilterName") filter = (string)property.Value;
                else if (property.Name == "Overwrite") overwrite = (bool)property.Value;
            }
            if (File.Exists(fileName) && !overwrite) throw new IOException("File exists: " + fileName);

            string folder = Path.GetDirectoryName(Path.GetFullPath(fileName));
            string profile = Path.Combine(Path.GetTempPath(), "OOLib-profile");
            var start = new ProcessStartInfo("soffice") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { "-env:UserInstallation=" + new Uri(profile).AbsoluteUri, "--headless",
                "--convert-to", "html:" + filter, "--outdir", folder, Source })
                start.ArgumentList.Add(arg);
            string output;
            using (var process = Process.Start(start))
            {
                output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
            }
            string converted = Path.Combine(folder, Path.GetFileNameWithoutExtension(Source) + ".html");
            if (!File.Exists(converted)) throw new IOException("soffice could not store " + Source + ": " + output);
            if (Path.GetFullPath(converted) != Path.GetFullPath(fileName)) File.Move(converted, fileName, true);
        }

        public void OODispose()
        {
            IsDisposed = true;
        }
    }
}
