/*
 * Runs a fixed sequence of timed tests (single-core and all-core floating-point loops, a 128 MiB
 * array copy, and a 128 MiB temp-file write and read) and queries PowerShell for the last boot
 * duration. It then combines the hardware figures into one index and returns everything as a
 * BenchmarkResult. RunAsync sets the order and reports progress, and the tests share only the
 * static _sink field. Save stores a result as indented JSON in ResultsFolder, and LoadHistory
 * reads those files back, newest first.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace IxleRen.Services;

/// <summary>
/// Результат одного прогона бенчмарка. «Чем выше — тем быстрее», кроме загрузки (чем меньше — лучше).
/// </summary>
public sealed record BenchmarkResult(
    DateTime Created,
    string CpuName,
    int LogicalCores,
    string OsLabel,
    double CpuSingle,   // МОпераций/с, одно ядро
    double CpuMulti,    // МОпераций/с, все ядра
    double Memory,      // ГБ/с копирования
    double DiskWrite,   // МБ/с, последовательная запись
    double DiskRead,    // МБ/с, последовательное чтение
    double PingAvg,     // пока 0 — сеть бенчмарком не измеряется
    double PingJitter,  // пока 0 — см. выше
    double BootSeconds, // секунды от включения до рабочего стола (из журнала Windows); 0 = не определено
    double Index)       // G-Score
{
    /// <summary>Плоский список показателей — для экрана результата и сравнения с прошлыми прогонами.</summary>
    public IReadOnlyList<BenchmarkMetric> Metrics => new[]
    {
        new BenchmarkMetric("Процессор, одно ядро", CpuSingle, "MOps/s", false),
        new BenchmarkMetric("Процессор, все ядра", CpuMulti, "MOps/s", false),
        new BenchmarkMetric("Память (копирование)", Memory, "ГБ/с", false),
        new BenchmarkMetric("Диск, запись (128 МБ)", DiskWrite, "МБ/с", false),
        new BenchmarkMetric("Диск, чтение (128 МБ)", DiskRead, "МБ/с", false),
        new BenchmarkMetric("Загрузка Windows (последняя)", BootSeconds, "с", true),
        new BenchmarkMetric("Индекс G-Score", Index, "ед.", false),
    };
}

/// <summary>Один показатель прогона: подпись (исходный текст), значение, единица и направление «лучше».</summary>
public sealed record BenchmarkMetric(string Title, double Value, string Unit, bool LowerIsBetter);

/// <summary>Ход прогона для экрана: процент (0‑100) и подпись текущего теста.</summary>
public sealed record BenchmarkProgress(int Percent, string Label);

/// <summary>
/// Замер производительности по реальным тестам (процессор, память, диск) плюс время последней
/// загрузки Windows из журнала. Результаты сводятся в индекс G-Score и сохраняются в JSON.
/// </summary>
public static class BenchmarkService
{
    /// <summary>
    /// This is recomputed on every access, and Save, LoadHistory and OpenResultsFolder all use it.
    /// </summary>
    public static string ResultsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "G-Score", "benchmarks");

    /// <summary>
    /// The tests run strictly one after another. The CPU and memory steps are synchronous, so the
    /// method stays on the caller's thread until the disk test first awaits. Cancellation surfaces
    /// as OperationCanceledException from the CPU, memory and disk steps, while the boot query
    /// ignores the token.
    /// </summary>
    public static async Task<BenchmarkResult> RunAsync(IProgress<BenchmarkProgress>? progress = null, CancellationToken ct = default)
    {
        progress?.Report(new BenchmarkProgress(0, "Подготовка…"));

        progress?.Report(new BenchmarkProgress(8, "Процессор: одно ядро…"));
        var cpuSingle = MeasureCpuSingle(ct);

        progress?.Report(new BenchmarkProgress(30, "Процессор: все ядра…"));
        var cpuMulti = MeasureCpuMulti(ct);

        progress?.Report(new BenchmarkProgress(52, "Память…"));
        var memory = MeasureMemory(ct);

        progress?.Report(new BenchmarkProgress(66, "Диск…"));
        var (diskWrite, diskRead) = await MeasureDiskAsync(ct);

        progress?.Report(new BenchmarkProgress(88, "Загрузка Windows…"));
        // This returns 0 when no usable event is found. ComputeIndex never receives boot time, so
        // it appears in the result but not in the index.
        var bootSeconds = await MeasureBootTimeAsync();

        progress?.Report(new BenchmarkProgress(99, "Считаем индекс…"));
        var logicalCores = Environment.ProcessorCount;
        var index = ComputeIndex(cpuSingle, cpuMulti, memory, diskWrite, diskRead, logicalCores);

        // CpuName falls back to "CPU" when PROCESSOR_IDENTIFIER is unset, and PingAvg and
        // PingJitter are always 0. Created uses local time and later becomes part of the saved
        // file name.
        var result = new BenchmarkResult(DateTime.Now, Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "CPU", logicalCores, WindowsVersionService.VersionLabel,
            cpuSingle, cpuMulti, memory, diskWrite, diskRead, 0, 0, bootSeconds, index);
        progress?.Report(new BenchmarkProgress(100, "Готово"));
        return result;
    }

    // ---- формула ----
    // каждый компонент нормируется к условной «средней» машине (отношение ограничено 0.2…3),
    // индекс = 1000 * взвешенная сумма этих отношений.
    private const double RefCpuSingle = 1500;
    /// <summary>
    /// Each reference is in the unit its test returns: GiB/s for memory and MB/s for disk. The
    /// all-core reference is derived from RefCpuSingle in ComputeIndex.
    /// </summary>
    private const double RefMemory = 9;
    private const double RefDiskWrite = 150;
    private const double RefDiskRead = 400;

    /// <summary>
    /// Ограничивает <paramref name="value"/> в [<paramref name="min"/>, <paramref name="max"/>].
    /// </summary>
    private static double Clamp(double value, double min = 0.2, double max = 3.0)
        => value < min ? min : value > max ? max : value;

    /// <summary>
    /// When every measurement equals its reference, each ratio is 1 and the weights
    /// 0.28+0.27+0.21+0.12+0.12 sum to 1.0, giving 1000. With the clamp, the index spans 200 to
    /// 3000. For example, 3000 MOps/s on one core gives ratio 2, which alone contributes 560
    /// points.
    /// </summary>
    private static double ComputeIndex(double cpuSingle, double cpuMulti, double memory, double diskWrite, double diskRead, int logicalCores)
    {
        // A zero or negative value, such as the 0 left by a failed disk test, scores the neutral
        // 1.0 rather than the 0.2 floor.
        double Higher(double value, double reference) => value <= 0 || reference <= 0 ? 1.0 : Clamp(value / reference);
        // With 8 cores this is 1500 × 8 × 0.85 = 10200 MOps/s.
        var multiRef = RefCpuSingle * Math.Max(1, logicalCores) * 0.85; // многопоточка обычно не линейно от числа ядер

        var weighted = 0.28 * Higher(cpuSingle, RefCpuSingle) + 0.27 * Higher(cpuMulti, multiRef)
            + 0.21 * Higher(memory, RefMemory)
            + 0.12 * Higher(diskWrite, RefDiskWrite) + 0.12 * Higher(diskRead, RefDiskRead);
        return Math.Round(1000.0 * weighted, 0);
    }

    // ---- тесты ----

    static double MeasureCpuSingle(CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var ops = 0L;
        double sink = 0;
        const int block = 20000;
        // The clock is checked only between blocks of 20000 iterations, so the run overshoots 1200
        // ms slightly. Dividing by the measured elapsed time keeps the rate correct.
        while (sw.ElapsedMilliseconds < 1200)
        {
            ct.ThrowIfCancellationRequested();
            for (var i = 0; i < block; i++)
            {
                // Each iteration depends on the previous sink value, and one square root plus one
                // multiply counts as one operation.
                sink += Math.Sqrt(i + 1.0000001);
                sink *= 1.0000000001;
            }
            ops += block;
        }
        sw.Stop();
        _sink = sink;
        // The result is millions of operations per second to one decimal: 1.8 billion iterations
        // in 1.2 s gives 1500.0.
        return Math.Round(ops / Math.Max(0.001, sw.Elapsed.TotalSeconds) / 1_000_000, 1);
    }

    static double MeasureCpuMulti(CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        // There is one worker per logical core, and every worker polls the same stopwatch, so all
        // of them stop near the same moment.
        var threads = Math.Max(1, Environment.ProcessorCount);
        var total = 0L;
        double sink = 0;
        // The token goes only to Parallel.For, and the inner loops never check it, so once the
        // workers start they run until the deadline.
        Parallel.For(0, threads, new ParallelOptions { CancellationToken = ct }, _ =>
        {
            double local = 0;
            var ops = 0L;
            const int block = 20000;
            while (sw.ElapsedMilliseconds < 1200)
            {
                for (var i = 0; i < block; i++)
                {
                    local += Math.Sqrt(i + 1.0000001);
                    local *= 1.0000000001;
                }
                ops += block;
            }
            // Each worker merges its count once at the end. Only one worker's sink value is kept,
            // whichever Exchange runs last.
            Interlocked.Add(ref total, ops);
            Interlocked.Exchange(ref sink, local);
        });
        sw.Stop();
        _sink = sink;
        return Math.Round(total / Math.Max(0.001, sw.Elapsed.TotalSeconds) / 1_000_000, 1);
    }

    static double MeasureMemory(CancellationToken ct)
    {
        var source = new long[1 << 24]; // 128 МБ — заведомо больше L3 любого процессора
        var target = new long[1 << 24];
        // The source is filled before the stopwatch starts, so that work is not timed.
        for (var i = 0; i < source.Length; i++) source[i] = i;
        var sw = Stopwatch.StartNew();
        long bytes = 0;
        // The deadline and the token are checked only between full passes, so at least one
        // complete pass of 16,777,216 elements always runs.
        while (sw.ElapsedMilliseconds < 800)
        {
            ct.ThrowIfCancellationRequested();
            for (var i = 0; i < source.Length; i++)
            {
                target[i] = source[i] + 1;
                // Each slot is one 8-byte read plus one 8-byte write, so a full pass adds 256 MiB.
                bytes += 16; // 8 + 8 байт
            }
        }
        sw.Stop();
        _sink = target[0];
        // The unit is GiB/s to two decimals: four passes (1 GiB) in 0.5 s gives 2.0.
        return Math.Round(bytes / Math.Max(0.001, sw.Elapsed.TotalSeconds) / 1024.0 / 1024.0 / 1024.0, 2);
    }

    static async Task<(double write, double read)> MeasureDiskAsync(CancellationToken ct)
    {
        var path = Path.Combine(Path.GetTempPath(), "g-score-bench.tmp");
        var block = new byte[1024 * 1024];
        new Random(12345).NextBytes(block); // случайные — чтобы не сжалось и не вернуло нули из разреженного файла
        // Each value stays 0 unless its phase completes. If the read fails after a successful
        // write, write keeps its value.
        double write = 0, read = 0;
        try
        {
            // The timed write covers opening, flushing and closing the stream, because the
            // stopwatch stops only after the using block.
            var sw = Stopwatch.StartNew();
            await using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan))
            {
                for (var i = 0; i < 128; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    await fs.WriteAsync(block.AsMemory(0, block.Length), ct);
                }
                await fs.FlushAsync(ct);
            }
            sw.Stop();
            // 128 MiB in 0.8 s gives 160.0 MB/s.
            write = Math.Round(128.0 / Math.Max(0.001, sw.Elapsed.TotalSeconds), 1);

            var buffer = new byte[1024 * 1024];
            sw.Restart();
            long readBytes = 0;
            await using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
            {
                int n;
                // The loop counts the bytes actually returned until end of file, so the rate
                // follows the real file length.
                while ((n = await fs.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    readBytes += n;
                }
            }
            sw.Stop();
            _sink = buffer[0];
            read = Math.Round(readBytes / 1024.0 / 1024.0 / Math.Max(0.001, sw.Elapsed.TotalSeconds), 1);
        }
        catch (OperationCanceledException) { throw; }
        catch { /* файл не создался (нет места/прав) — диск выставится в 0 в прогоне */ }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace a result or a cancellation
            // exception.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
        return (write, read);
    }

    static async Task<double> MeasureBootTimeAsync()
    {
        // последний boot: Microsoft‑Windows‑Diagnostics‑Performance/Operational, Id 100
        // (Boot completed), Properties[3] = длительность загрузки в миллисекундах
        try
        {
            var (code, output, _) = await CommandRunner.RunPowerShellAsync(
                "\n$e = Get-WinEvent -MaxEvents 1 -FilterHashtable @{ LogName = 'Microsoft-Windows-Diagnostics-Performance/Operational'; Id = 100 } -ErrorAction SilentlyContinue\n" +
                "if ($e) { [math]::Round([double]$e.Properties[3].Value / 1000, 1) }\n");
            var text = (output ?? string.Empty).Trim();
            // Empty output, a non-zero exit code, unparseable text or a non-positive value all
            // fall through to 0. The text is parsed with the invariant culture.
            if (code == 0 && double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var seconds) && seconds > 0)
                return Math.Round(seconds, 1);
        }
        catch { }
        return 0;
    }

    // ---- результаты ----

    static JsonSerializerOptions JsonOptions => new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The file name is the creation time to the second, so a second save within the same second
    /// overwrites the first. The method returns the full path.
    /// </summary>
    public static string Save(BenchmarkResult result)
    {
        Directory.CreateDirectory(ResultsFolder);
        var file = Path.Combine(ResultsFolder, $"benchmark-{result.Created:yyyy-MM-dd-HH-mm-ss}.json");
        File.WriteAllText(file, JsonSerializer.Serialize(result, JsonOptions));
        return file;
    }

    /// <summary>
    /// This takes the max most recently modified JSON files and skips any that fail to read or
    /// parse. It then sorts what remains by Created, newest first. A missing folder or a directory
    /// error yields an empty list.
    /// </summary>
    public static IReadOnlyList<BenchmarkResult> LoadHistory(int max = 20)
    {
        var list = new List<BenchmarkResult>();
        try
        {
            if (!Directory.Exists(ResultsFolder)) return list;
            foreach (var f in Directory.GetFiles(ResultsFolder, "*.json").OrderByDescending(File.GetLastWriteTimeUtc).Take(max))
            {
                try
                {
                    var r = JsonSerializer.Deserialize<BenchmarkResult>(File.ReadAllText(f), JsonOptions);
                    if (r is not null) list.Add(r);
                }
                catch { }
            }
        }
        catch { }
        return list.OrderByDescending(r => r.Created).ToList();
    }

    /// <summary>
    /// The folder is created first so the shell always has something to open, and any failure is
    /// ignored.
    /// </summary>
    public static void OpenResultsFolder()
    {
        try
        {
            Directory.CreateDirectory(ResultsFolder);
            Process.Start(new ProcessStartInfo { FileName = ResultsFolder, UseShellExecute = true });
        }
        catch { }
    }

    // без этого оптимизатор может выкинуть «бесполезные» вычисления
    static double _sink;
}
