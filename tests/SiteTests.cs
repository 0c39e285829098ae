// Each test starts the site through the README's start command and browses it as a user would.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Xunit;

public class SiteTests : IDisposable
{
    /// <summary>
    /// Four directories above the build output directory, where start.sh and the part folders are
    /// found.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    readonly Process site = Process.Start(new ProcessStartInfo("bash", "start.sh 8091") { WorkingDirectory = Root })!;
    readonly HttpClient http = new() { BaseAddress = new Uri("http://127.0.0.1:8091/") };

    public SiteTests()
    {
        // Polls every 100 ms for at most 600 tries, about a minute, before the test fails.
        for (int i = 0; !Ready(); i++)
        {
            Assert.True(i < 600, "the site did not start");
            Thread.Sleep(100);
        }
    }

    // The database stand-in listens, and the pages' host answers (a missing page: the caches stay cold).
    bool Ready()
    {
        try
        {
            new TcpClient("127.0.0.1", 1433).Dispose();
            // Any status but 502 counts as ready, so the 404 of the missing page passes.
            return http.GetAsync("missing").Result.StatusCode != HttpStatusCode.BadGateway;
        }
        catch (Exception)
        {
            // A refused connection or a failed request both mean not up yet, so polling goes on.
            return false;
        }
    }

    /// <summary>
    /// Blocks on each task and returns the body whatever the status code.
    /// </summary>
    string Get(string page) => http.GetAsync(page).Result.Content.ReadAsStringAsync().Result;

    [Fact]
    public void DefaultTimesBothCachesFromTheSecondRequest()
    {
        // On the first request the caches are cold, so no timing line appears at all.
        Assert.DoesNotContain("took", Get("Default.aspx"));
        var second = Get("Default.aspx");
        Assert.Contains("Reading from Asp.net cache took", second);
        Assert.Contains("Reading from cache took", second);
    }

    [Fact]
    public void ReadFromDBTimesDiskCacheAndDatabase()
    {
        Assert.Contains("Reading from database took", Get("ReadFromDB.aspx"));
        // Visiting Default.aspx in between is what lets the next ReadFromDB.aspx report disk and
        // cache reads besides the database one.
        Get("Default.aspx");
        var page = Get("ReadFromDB.aspx");
        Assert.Contains("Reading from disk took", page);
        Assert.Contains("Reading from cache took", page);
        // The file's exact contents must follow the total-time line.
        Assert.Contains("seconds in total<br/><br/>" + File.ReadAllText(Path.Combine(Root, "001_DistributedCache/src/Test.txt")), page);
        Assert.Contains("Reading from database took", page);
    }

    [Fact]
    public void Part002ReadsTheDatabaseAndFromTheSecondRequestTheCache()
    {
        var first = Get("002/Default.aspx");
        Assert.Contains("Reading from database took", first);
        Assert.DoesNotContain("Reading from cache took", first);
        Assert.Contains("Reading from cache took", Get("002/Default.aspx"));
    }

    [Fact]
    public void EachPartReloadsAChangedTestTxt()
    {
        Get("Default.aspx");
        Get("002/Default.aspx");
        var files = new[] { "001", "002" }.Select(p => Path.Combine(Root, p + "_DistributedCache/src/Test.txt")).ToArray();
        var saved = files.Select(File.ReadAllBytes).ToArray();
        try
        {
            foreach (var file in files)
                File.WriteAllText(file, "A changed text");
            // Polls every 200 ms, up to 100 times (about 20 s), until the new text shows.
            for (int i = 0; !Get("ReadFromDB.aspx").Contains("A changed text"); i++)
            {
                Assert.True(i < 100, "ReadFromDB.aspx did not show the changed text");
                Thread.Sleep(200);
            }
            // The pause leaves time for work that follows the change, such as the thread-pool
            // removal callbacks, before part 002 is asked.
            Thread.Sleep(2000);
            Assert.Contains("Reading from cache took", Get("002/Default.aspx"));
        }
        finally
        {
            // Restores the original bytes even when an assertion failed, so later tests see
            // unchanged files.
            for (int i = 0; i < files.Length; i++)
                File.WriteAllBytes(files[i], saved[i]);
        }
    }

    [DllImport("libc")]
    static extern int kill(int pid, int signal);

    public void Dispose()
    {
        // Signal 15 is SIGTERM, sent to the bash process started by the field initializer.
        kill(site.Id, 15);
        site.WaitForExit();
    }
}
