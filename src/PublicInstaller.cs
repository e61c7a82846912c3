/*
 * Installs a bundled launcher by extracting an embedded zip into a new or empty folder, chosen
 * through a folder dialog or, with a test flag, given on the command line. Main picks the
 * destination and hands it to Extract. Extract first validates everything without writing: the
 * embedded JSON manifest against fixed values and the allow-list, the whole archive against an
 * embedded SHA-256, and each zip entry's name, type, size and destination. Only then does it
 * recheck the folder, create it and write each entry as a new file, hashing each written file
 * against its expected value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// One manifest file record. The lowercase property names are what JavaScriptSerializer matches to
/// the JSON keys, and sha256 must be 64 lowercase hex digits for Extract to accept it.
/// </summary>
internal sealed class PackageFile { public string path { get; set; } public long bytes { get; set; } public string sha256 { get; set; } }
/// <summary>
/// Root of the embedded manifest. Extract compares version, applicationId and executable with fixed
/// strings and needs files to hold as many records as AllowedFiles; product is not compared.
/// </summary>
internal sealed class PackageManifest { public string product { get; set; } public string version { get; set; } public string applicationId { get; set; } public string executable { get; set; } public PackageFile[] files { get; set; } }

internal static class PublicInstaller
{
    private const string Product = "Blablaland : Server N-500";
    /// <summary>
    /// 1 GiB (1,073,741,824 bytes), applied both to each manifest size and to the running sum of
    /// declared entry sizes.
    /// </summary>
    private const long MaximumExpandedBytes = 1024L * 1024L * 1024L;
    /// <summary>
    /// Ordinal, so a manifest path must match exactly, case included. The manifest must list as
    /// many distinct paths as this set holds, each one in it, so it names exactly these paths.
    /// </summary>
    private static readonly HashSet<string> AllowedFiles = new HashSet<string>(new[]{"Blablaland-N500-Public.exe","public-client.swf","chat-public-air.swf","external-public-air.swf","mimetype","META-INF/signatures.xml","META-INF/AIR/application.xml","META-INF/AIR/hash","META-INF/AIR/license.txt","Adobe AIR/Versions/1.0/Adobe AIR.dll","Adobe AIR/Versions/1.0/Resources/Adobe AIR.vch","Adobe AIR/Versions/1.0/Resources/adobecp.vch","Adobe AIR/Versions/1.0/Resources/CaptiveAppEntry.exe","Adobe AIR/Versions/1.0/Resources/CaptiveCmdEntry.exe","Adobe AIR/Versions/1.0/Resources/DDrawFontSupport.dll","Adobe AIR/Versions/1.0/Resources/Licenses/cairo/COPYING","Adobe AIR/Versions/1.0/Resources/Licenses/cairo/COPYING-LGPL-2.1","Adobe AIR/Versions/1.0/Resources/Licenses/cairo/COPYING-MPL-1.1","Adobe AIR/Versions/1.0/Resources/Licenses/pcre2/COPYING","Adobe AIR/Versions/1.0/Resources/Licenses/pixman/COPYING"}, StringComparer.Ordinal);

    [STAThread]
    private static int Main(string[] arguments)
    {
        // Test mode needs exactly two arguments, the flag then the destination, and skips every
        // dialog.
        bool testMode = arguments.Length == 2 && arguments[0] == "--test-extract";
        try
        {
            // Any other non-empty argument list is refused, so a mistyped flag never falls through
            // to the interactive install.
            if (arguments.Length != 0 && !testMode) throw new InvalidOperationException("Arguments non reconnus. Utilise --test-extract avec un dossier neuf uniquement.");
            string destination;
            if (testMode) destination = arguments[1];
            else
            {
                Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    dialog.Description = "Choisis ou crée un dossier VIDE pour Blablaland N-500 en ligne. Aucun fichier existant ne sera remplacé.";
                    dialog.ShowNewFolderButton = true;
                    // Cancelling either dialog exits with 0 and writes nothing.
                    if (dialog.ShowDialog() != DialogResult.OK) return 0;
                    destination = dialog.SelectedPath;
                }
                if (MessageBox.Show("Installer le lanceur public dans :\n\n" + destination + "\n\nAucun serveur local, compte, raccourci ou démarrage automatique ne sera ajouté.", Product, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return 0;
            }
            // Returns the number of zip entries written, which includes the archive's own manifest
            // copy.
            int files = Extract(destination);
            // One-line JSON result on stdout for scripted checks.
            if (testMode) Console.WriteLine("{\"ok\":true,\"files\":" + files + ",\"clientExecuted\":false,\"shortcutCreated\":false}");
            else MessageBox.Show("Le lanceur est prêt dans :\n\n" + Path.GetFullPath(destination) + "\n\nOuvre Blablaland-N500-Public.exe pour rejoindre le serveur en ligne.\nAucun raccourci n’a été créé.", Product, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception error)
        {
            string message = "Installation arrêtée : " + error.Message + "\nAucun fichier préexistant n’a été remplacé. Si une extraction a commencé, ses fichiers restent dans le dossier choisi.";
            // With arguments the error goes to stderr, otherwise to a message box; both exit with
            // 2, against 0 for success or cancel.
            if (testMode || arguments.Length != 0) Console.Error.WriteLine(message); else MessageBox.Show(message, Product, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }
    }

    /// <summary>
    /// A missing resource throws instead of yielding null, so callers use the stream directly.
    /// </summary>
    private static Stream Resource(string name)
    {
        Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        if (stream == null) throw new InvalidDataException("Ressource d’installation absente : " + name);
        return stream;
    }
    private static byte[] ResourceBytes(string name) { using (Stream stream = Resource(name)) using (MemoryStream memory = new MemoryStream()) { stream.CopyTo(memory); return memory.ToArray(); } }
    /// <summary>
    /// Lowercase hex with no dashes, the same form the manifest regex requires, so ordinal
    /// comparisons hold.
    /// </summary>
    private static string Hash(Stream stream) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    private static string HashBytes(byte[] bytes) { using (MemoryStream stream = new MemoryStream(bytes, false)) return Hash(stream); }
    /// <summary>
    /// Only throws; an accepted path comes back unchanged. It must be relative, use forward slashes
    /// and have no colon, which keeps out drive letters and NTFS stream names.
    /// </summary>
    private static string ValidPath(string relative)
    {
        if (String.IsNullOrEmpty(relative) || relative.IndexOf('\\') >= 0 || relative.IndexOf(':') >= 0 || relative.StartsWith("/") || Path.IsPathRooted(relative)) throw new InvalidDataException("Chemin d’archive refusé.");
        foreach (string part in relative.Split('/'))
        {
            // Empty segments catch doubled or trailing slashes, so directory entries such as
            // "dir/" are refused. Trailing dots and spaces are refused because Windows strips
            // them, letting two names land on one file.
            if (String.IsNullOrWhiteSpace(part) || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidDataException("Nom de fichier d’archive refusé.");
            // The stem is the text before the first dot: "com1.txt" gives "COM1" and "aux.tar.gz"
            // gives "AUX", both refused as reserved device names.
            string stem = part.Split('.')[0].ToUpperInvariant(); if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL" || Regex.IsMatch(stem, "^(COM|LPT)[1-9]$")) throw new InvalidDataException("Nom Windows réservé dans l’archive.");
        }
        return relative;
    }
    /// <summary>
    /// Walks from the target up to its root and throws if any existing level is a symbolic link or
    /// junction, so writes cannot be redirected out of the chosen folder.
    /// </summary>
    private static void NoReparseAncestors(string target)
    {
        for (string path = Path.GetFullPath(target); !String.IsNullOrEmpty(path); path = Path.GetDirectoryName(path))
        {
            if ((File.Exists(path) || Directory.Exists(path)) && ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)) throw new InvalidOperationException("Les liens et points de jonction ne sont pas acceptés pour la destination.");
            // Stops once the path is its own root, such as "C:\".
            if (path == Path.GetPathRoot(path)) break;
        }
    }
    private static string EmptyDestination(string input)
    {
        if (String.IsNullOrWhiteSpace(input)) throw new InvalidOperationException("Choisis un dossier de destination.");
        string destination = Path.GetFullPath(input);
        // For "C:\" both the trimmed path and the trimmed root are "C:", which the next check
        // refuses.
        string withoutSlash = destination.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), root = Path.GetPathRoot(destination).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A leading double backslash marks a UNC network path.
        if (withoutSlash.Length == 0 || String.Equals(withoutSlash, root, StringComparison.OrdinalIgnoreCase) || withoutSlash.StartsWith("\\\\", StringComparison.Ordinal)) throw new InvalidOperationException("Choisis un dossier dédié sur un disque local, pas la racine d’un disque.");
        NoReparseAncestors(withoutSlash);
        if (File.Exists(withoutSlash)) throw new IOException("Un fichier existe déjà à cette destination.");
        // A missing folder passes and is created later; an existing one must have no entries at
        // all.
        if (Directory.Exists(withoutSlash) && Directory.EnumerateFileSystemEntries(withoutSlash).Any()) throw new IOException("Le dossier contient déjà des fichiers. Choisis un dossier nouveau ou complètement vide.");
        return withoutSlash;
    }
    private static int Extract(string input)
    {
        string output = EmptyDestination(input);
        byte[] manifestBytes = ResourceBytes("payload-manifest.json");
        // Strips a leading byte order mark that GetString keeps, before parsing.
        PackageManifest manifest = new JavaScriptSerializer().Deserialize<PackageManifest>(Encoding.UTF8.GetString(manifestBytes).TrimStart('\uFEFF'));
        if (manifest == null || manifest.version != "1.7.16" || manifest.applicationId != "org.duckdns.pritanix.public.air" || manifest.executable != "Blablaland-N500-Public.exe" || manifest.files == null || manifest.files.Length != AllowedFiles.Count) throw new InvalidDataException("Le manifeste du lanceur public est invalide.");
        Dictionary<string, PackageFile> expected = new Dictionary<string, PackageFile>(StringComparer.OrdinalIgnoreCase);
        foreach (PackageFile file in manifest.files)
        {
            // The expected dictionary ignores case, so two paths differing only in case count as
            // duplicates.
            ValidPath(file.path); if (!AllowedFiles.Contains(file.path) || file.bytes < 0 || file.bytes > MaximumExpandedBytes || !Regex.IsMatch(file.sha256 ?? "", "^[a-f0-9]{64}$") || expected.ContainsKey(file.path)) throw new InvalidDataException("Entrée de manifeste refusée."); expected.Add(file.path, file);
        }
        // Trimmed so a trailing newline in the resource does not break the ordinal comparison.
        string expectedArchiveHash = Encoding.ASCII.GetString(ResourceBytes("payload.sha256")).Trim();
        // The whole archive is hashed before any parsing. This consumes the stream, so a second
        // one is opened below.
        using (Stream archiveHashStream = Resource("payload.zip")) { if (!String.Equals(Hash(archiveHashStream), expectedArchiveHash, StringComparison.Ordinal)) throw new InvalidDataException("L’archive du lanceur est endommagée."); }
        using (Stream archiveStream = Resource("payload.zip")) using (ZipArchive archive = new ZipArchive(archiveStream, ZipArchiveMode.Read, false))
        {
            // One extra entry for package-manifest.json. Names are distinct and each is that file
            // or a manifest path, so this count forces exactly those names.
            if (archive.Entries.Count != expected.Count + 1) throw new InvalidDataException("Nombre de fichiers inattendu.");
            long total = 0; HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // Bits 12 to 15 of the high word hold the Unix file type: 0 means none was
                // recorded and 32768 a regular file, so symlinks and other special entries are
                // refused, and so are Windows reparse points.
                string name = ValidPath(entry.FullName); int unix = (entry.ExternalAttributes >> 16) & 61440; if ((unix != 0 && unix != 32768) || ((entry.ExternalAttributes & (int)FileAttributes.ReparsePoint) != 0) || !seen.Add(name)) throw new InvalidDataException("Lien, dossier spécial ou doublon refusé dans l’archive.");
                // checked turns a long overflow into an OverflowException. The sum uses sizes
                // declared in the zip; written content is still hashed afterwards.
                total = checked(total + entry.Length); if (total > MaximumExpandedBytes) throw new InvalidDataException("Archive trop volumineuse.");
                // The archive's manifest copy must match the embedded manifest in length and hash.
                if (name == "package-manifest.json") { if (entry.Length != manifestBytes.Length) throw new InvalidDataException("Manifeste incohérent."); using (Stream archived = entry.Open()) if (Hash(archived) != HashBytes(manifestBytes)) throw new InvalidDataException("Manifeste incohérent."); }
                else { PackageFile expectedFile; if (!expected.TryGetValue(name, out expectedFile) || expectedFile.bytes != entry.Length) throw new InvalidDataException("Fichier inattendu dans l’archive : " + name); }
                // The appended separator stops a sibling such as "C:\Games2" from passing as
                // inside "C:\Games".
                string target = Path.GetFullPath(Path.Combine(output, name.Replace('/', Path.DirectorySeparatorChar))); if (!target.StartsWith(output + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Sortie du dossier d’installation refusée.");
            }
            // Emptiness is rechecked just before writing, since the folder may have changed during
            // validation.
            EmptyDestination(output); Directory.CreateDirectory(output);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // These are the same entries whose names the first pass validated.
                string target = Path.Combine(output, entry.FullName.Replace('/', Path.DirectorySeparatorChar)); string directory = Path.GetDirectoryName(target);
                // Checked before and after creation, so a link that appears while directories are
                // made is caught before the file opens.
                NoReparseAncestors(directory);
                Directory.CreateDirectory(directory);
                NoReparseAncestors(directory);
                // CreateNew throws if the file exists, so nothing already on disk is replaced.
                using (Stream archived = entry.Open()) using (FileStream saved = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) archived.CopyTo(saved);
                // The lookup cannot miss, because the first pass proved every other name is in
                // expected.
                string expectedHash = entry.FullName == "package-manifest.json" ? HashBytes(manifestBytes) : expected[entry.FullName].sha256;
                // Rereads the written file from disk. A mismatch stops the install and leaves the
                // files written so far in place.
                using (FileStream saved = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read)) if (Hash(saved) != expectedHash) throw new InvalidDataException("Vérification du fichier échouée : " + entry.FullName);
            }
            return archive.Entries.Count;
        }
    }
}
