/*
 * Runs a borderless launcher window that finds, updates and starts the Multifus host executable.
 * When the window is shown, StartAsync reads the saved signed manifest and checks its signature
 * against the embedded RSA key. It also checks that the build's executable matches the manifest.
 * It then fetches the latest signed manifest over HTTPS and, when needed, has InstallAsync
 * download, verify and move the executable into a per-build folder before AtomicWrite saves the
 * new manifest. Every step shares _cancel, and while _finished is false a close request only
 * cancels that token, so the window closes once StartAsync reaches an exit path.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace Multifus.Launcher;

internal sealed class LaunchWindow:Form
{
    private readonly Label _status=new Label();private readonly LogoProgress _progress=new LogoProgress();private readonly Label _percentage=new Label();
    private readonly CancellationTokenSource _cancel=new CancellationTokenSource();private readonly string _root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Multifus V2","app");
    /// <summary>
    /// Redirects are not followed, so a 3xx answer is handed back as is and EnsureSuccessStatusCode
    /// rejects it as not successful.
    /// </summary>
    private readonly HttpClient _http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false});private bool _finished;
    [DllImport("user32.dll")]private static extern bool ReleaseCapture();
    [DllImport("user32.dll")]private static extern IntPtr SendMessage(IntPtr handle,int message,IntPtr wParam,IntPtr lParam);
    public LaunchWindow()
    {
        Text="Multifus";using(var stream=typeof(LaunchWindow).Assembly.GetManifestResourceStream("Multifus.Icon.ico"))using(var icon=new Icon(stream))Icon=(Icon)icon.Clone();AutoScaleDimensions=new SizeF(96f,96f);AutoScaleMode=AutoScaleMode.Dpi;ClientSize=new Size(360,346);StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.None;MaximizeBox=false;DoubleBuffered=true;
        BackColor=Color.FromArgb(11,13,18);ForeColor=Color.FromArgb(228,231,238);Font=new Font("Segoe UI",10);
        // Dragging the title label releases mouse capture and sends the window a caption-click
        // message, which lets the borderless form be moved.
        var title=new Label{Text="Multifus",Location=new Point(18,14),Size=new Size(220,24),Font=new Font("Segoe UI",11,FontStyle.Bold)};title.MouseDown+=(_,e)=>{if(e.Button==MouseButtons.Left){ReleaseCapture();SendMessage(Handle,0xa1,(IntPtr)2,IntPtr.Zero);}};
        var minimize=HeaderButton("−",278);minimize.Click+=delegate{WindowState=FormWindowState.Minimized;};
        var close=HeaderButton("×",316);close.Click+=delegate{Close();};
        _status.Location=new Point(20,294);_status.Size=new Size(320,38);_status.TextAlign=ContentAlignment.TopCenter;_status.ForeColor=Color.FromArgb(155,162,180);_status.Font=new Font("Segoe UI",9);_status.Text="Recherche de mises à jour…";_progress.Location=new Point(98,65);_progress.Size=new Size(164,164);_percentage.Location=new Point(20,240);_percentage.Size=new Size(320,48);_percentage.Font=new Font("Segoe UI",26,FontStyle.Bold);_percentage.TextAlign=ContentAlignment.MiddleCenter;_percentage.Text="…";
        // The update server comes from app settings with a built-in fallback, and any scheme other
        // than https makes the constructor throw. Work starts on Shown so the window is visible
        // before the first await.
        Controls.Add(title);Controls.Add(minimize);Controls.Add(close);Controls.Add(_status);Controls.Add(_progress);Controls.Add(_percentage);_http.BaseAddress=new Uri(System.Configuration.ConfigurationManager.AppSettings["UpdateServer"]??"https://updates.example/");if(_http.BaseAddress.Scheme!="https")throw new InvalidOperationException("HTTPS requis.");_http.Timeout=TimeSpan.FromMinutes(15);FormClosing+=(_,e)=>{if(!_finished){e.Cancel=true;_cancel.Cancel();}};Shown+=async delegate{await StartAsync();};
    }

    private Button HeaderButton(string text,int left)=>new Button{Text=text,Location=new Point(left,8),Size=new Size(34,30),FlatStyle=FlatStyle.Flat,ForeColor=Color.FromArgb(155,162,180),Font=new Font("Segoe UI",14),TabStop=false,Cursor=Cursors.Hand,FlatAppearance={BorderSize=0,MouseOverBackColor=Color.FromArgb(35,40,53)}};

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // One is subtracted from width and height because DrawRectangle covers the right and
        // bottom edges, which would otherwise fall outside the client area.
        using(var pen=new Pen(Color.FromArgb(47,52,69)))e.Graphics.DrawRectangle(pen,0,0,ClientSize.Width-1,ClientSize.Height-1);
    }

    /// <summary>
    /// The build number is formatted with the invariant culture, so build 42 always maps to the
    /// folder "build-42" under _root.
    /// </summary>
    private string Executable(ReleaseManifest manifest)=>Path.Combine(_root,"build-"+manifest.Build.ToString(System.Globalization.CultureInfo.InvariantCulture),"Multifus.Host.exe");

    private async Task StartAsync()
    {
        const string publicKey="<RSAKeyValue><Modulus>170bodsPBFuUgkZYmM8FYfbEm2UCiaXiuPNiJQnIXeHmep9TLRBDHX8yh4EWx8WhRW3RROzqbGZDejz6I3GPxsE52HS0n1wfjklBqgCIT8DvQyQyLNCHgk35ml4wtgdccLFfqvKbmdUhB7U5W3tOrHNFJTsYafkBFiX4tuVcmjGvcki1kNh7ZscToCGvYK2n4K7xSgxZrDKI2JZzFmCFnw6AhF730NOHZyJSSEyHzYBTkhAABVZWKv7E4XWwRKCSC+4aLkaLZ9DyYx26JwsmrsidKUwFytPt49i0AeQUvgaFJPrScHJwFIjvARbUa+H0eC/klQBDZLz0j93jzzSzVh+bUsca2OhYVfFG/btQc7DH8oaVXja8FdDq1ZJ8lNXKiQDUrQxP6MiCsKgNtcmHZjOuuXedJPa0WHtuIhz2/MTVFY0C24JXxkpQIWTTOY81c+a9PJv8EiM0hzj7aze4S/mOyd3v5odkFsaYGYp2yOBdsVItLT7Cx1kJtIQPf7Jt</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        try
        {
            Directory.CreateDirectory(_root);
            var currentFile=Path.Combine(_root,"current.json");
            ReleaseManifest installed=null;
            // The saved install counts only if decoding, signature check and file match all
            // succeed; any listed failure or mismatch leaves installed null, which forces a
            // download below.
            if(File.Exists(currentFile))try
            {
                var current=PackageSecurity.Decode<SignedDocument>(File.ReadAllBytes(currentFile));
                installed=PackageSecurity.Verify(current,publicKey);
                            if(!await Task.Run(()=>PackageSecurity.FileMatches(Executable(installed),installed)))installed=null;
            }catch(Exception ex) when(ex is IOException||ex is CryptographicException||ex is SerializationException||ex is FormatException)
            {
                installed=null;
            }

            try
            {
                SignedDocument latestDocument;
                using(var linked=CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token))
                {
                    // The linked source limits the manifest request to ten seconds and is also
                    // cancelled when the user closes the window.
                    linked.CancelAfter(TimeSpan.FromSeconds(10));
                    using(var response=await _http.GetAsync("api/releases/stable",HttpCompletionOption.ResponseHeadersRead,linked.Token))
                    {
                        response.EnsureSuccessStatusCode();
                        using(var content=await response.Content.ReadAsStreamAsync())
                        using(var buffer=new MemoryStream())
                        {
                            var chunk=new byte[4096];int read;
                            while((read=await content.ReadAsync(chunk,0,chunk.Length,linked.Token))>0)
                            {
                                // The limit is checked before writing, so a chunk that would push
                                // the buffer past 24000 bytes throws instead of growing it.
                                if(buffer.Length+read>24000)throw new InvalidDataException("Manifeste trop volumineux.");
                                buffer.Write(chunk,0,read);
                            }
                            latestDocument=PackageSecurity.Decode<SignedDocument>(buffer.ToArray());
                        }
                    }
                }
                var latest=PackageSecurity.Verify(latestDocument,publicKey);
                // Only a strictly higher build replaces a valid install, so an equal or lower
                // server build never causes a downgrade.
                if(installed==null||latest.Build>installed.Build)
                {
                    await InstallAsync(latest);
                    // The manifest is saved only after InstallAsync returns, so current.json never
                    // names a build whose file was not verified.
                    AtomicWrite(currentFile,PackageSecurity.Encode(latestDocument));
                    installed=latest;
                }
            }
            catch(Exception ex) when(ex is HttpRequestException||ex is IOException||ex is InvalidDataException||ex is TaskCanceledException||ex is CryptographicException||ex is SerializationException||ex is FormatException)
            {
                // The ten-second timeout raises TaskCanceledException without cancelling _cancel
                // and so falls through to the fallback, while a close request rethrows here and
                // ends quietly in the outer catch.
                _cancel.Token.ThrowIfCancellationRequested();
                // Falling back needs a verified install; with none, the error is shown to the user
                // and the window closes.
                if(installed==null)throw new InvalidOperationException("Premier téléchargement impossible. Vérifiez votre connexion et la disponibilité du serveur.",ex);
                _status.Text="Mise à jour indisponible. Démarrage de la version installée…";
            }

            _cancel.Token.ThrowIfCancellationRequested();
            _progress.Value=100;_percentage.Text="Prêt";_status.Text="Ouverture de Multifus…";
            // The working directory is the build folder, so the host starts beside its own files.
            var start=new ProcessStartInfo(Executable(installed)){UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(Executable(installed))};
            // _finished is set before Close so the FormClosing handler lets this close go through.
            Process.Start(start);_finished=true;Close();
        }
        catch(OperationCanceledException){_finished=true;Close();}
        catch(Exception exception)
        {
            // The message box is skipped if the form is already disposed, since it uses the form
            // as its owner.
            if(!IsDisposed)MessageBox.Show(this,exception.Message,"Multifus",MessageBoxButtons.OK,MessageBoxIcon.Error);
            _finished=true;Close();
        }
    }

    private async Task InstallAsync(ReleaseManifest manifest)
    {
        var target=Executable(manifest);Directory.CreateDirectory(Path.GetDirectoryName(target));
        // A file that already matches the manifest is kept, so only the saved manifest is
        // rewritten.
        if(await Task.Run(()=>PackageSecurity.FileMatches(target,manifest)))return;
        // A random suffix and FileMode.CreateNew keep each download in its own new file.
        var temp=target+".download-"+Guid.NewGuid().ToString("N");
        try
        {
            _progress.Value=0;_percentage.Text="0 %";_status.Text="Téléchargement de la mise à jour…";
            using(var response=await _http.GetAsync("releases/"+manifest.Build.ToString(System.Globalization.CultureInfo.InvariantCulture)+"/Multifus.Host.exe",HttpCompletionOption.ResponseHeadersRead,_cancel.Token))
            {
                response.EnsureSuccessStatusCode();
                using(var content=await response.Content.ReadAsStreamAsync())
                using(var file=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,true))
                {
                    var buffer=new byte[81920];int read;long downloaded=0;
                    while((read=await content.ReadAsync(buffer,0,buffer.Length,_cancel.Token))>0)
                    {
                        // The size check comes before the write and before dividing, so a zero
                        // Size throws on the first bytes instead of dividing by zero. Example:
                        // Size 2,000,000 after one 81920-byte chunk gives 8192000 / 2000000 = 4
                        // percent.
                        downloaded+=read;if(downloaded>manifest.Size)throw new InvalidDataException("Téléchargement plus volumineux que prévu.");
                        await file.WriteAsync(buffer,0,read,_cancel.Token);
                        var percent=(int)(100*downloaded/manifest.Size);if(_progress.Value!=percent){_progress.Value=percent;_percentage.Text=percent.ToString(System.Globalization.CultureInfo.CurrentCulture)+" %";}
                    }
                    // Flushing to disk makes the verification below read what was actually stored.
                    file.Flush(true);
                }
            }
            _status.Text="Vérification de la mise à jour…";_percentage.Text="…";
            if(!await Task.Run(()=>PackageSecurity.FileMatches(temp,manifest)))throw new CryptographicException("Téléchargement incomplet ou altéré.");
            _cancel.Token.ThrowIfCancellationRequested();
            // An existing but mismatched executable is renamed aside with a random suffix rather
            // than deleted, which leaves the target name free for the move.
            if(File.Exists(target))File.Move(target,target+".invalid-"+Guid.NewGuid().ToString("N"));
            File.Move(temp,target);
        }
        finally{if(File.Exists(temp))File.Delete(temp);}
    }

    /// <summary>
    /// Writes to a ".tmp" file and flushes it to disk before swapping it in, so a crash never
    /// leaves a half-written target. File.Replace keeps the old content as ".previous", and the
    /// first write uses a plain move because Replace needs an existing target.
    /// </summary>
    private static void AtomicWrite(string path,byte[] bytes)
    {
        var temp=path+".tmp";
        using(var stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None))
        {
            stream.Write(bytes,0,bytes.Length);
            stream.Flush(true);
        }
        if(File.Exists(path))File.Replace(temp,path,path+".previous");
        else File.Move(temp,path);
    }

    /// <summary>
    /// The HTTP client and cancellation source belong to this form and are released with it.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { _http.Dispose(); _cancel.Dispose(); } base.Dispose(disposing); }
}
