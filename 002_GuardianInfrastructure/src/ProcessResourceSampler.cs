using Guardian.Core;
namespace Guardian.Infrastructure;
/// <summary>현재 접근 가능한 프로세스의 CPU 사용률을 연속 두 표본의 차이로 계산합니다.</summary>
public sealed class ProcessResourceSampler
{
    private readonly Dictionary<string, (double Cpu, DateTimeOffset Time)> _previous = [];
    /// <summary>
    /// Returns null for zero or negative elapsed time, no processors, or a CPU counter that went
    /// backwards; e.g. 2 s of CPU over 1 s on 4 processors gives 50, and the result is clamped to
    /// 0–100.
    /// </summary>
    public static double? CalculateCpuPercent(double previousCpuSeconds, double currentCpuSeconds, TimeSpan elapsed, int logicalProcessors)
    { if (elapsed.TotalSeconds <= 0 || logicalProcessors <= 0 || currentCpuSeconds < previousCpuSeconds) return null; return Math.Clamp((currentCpuSeconds - previousCpuSeconds) / elapsed.TotalSeconds / logicalProcessors * 100d, 0, 100); }
}
