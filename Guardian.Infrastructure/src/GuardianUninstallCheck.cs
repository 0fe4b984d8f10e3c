/*
 * Decides whether uninstall may proceed by checking the Guardian database in a data directory,
 * returning exit code 0 when no database exists or no unresolved live network actions are
 * recorded, 3 when such actions remain, and 1 when the check fails.
 */
using Guardian.Core;

namespace Guardian.Infrastructure;

public sealed record UninstallCheckResult(int ExitCode, string Message);

public static class GuardianUninstallCheck
{
    public static UninstallCheckResult Check(string dataDirectory)
    {
        try
        {
            var databasePath = Path.Combine(Path.GetFullPath(dataDirectory), "guardian.db");
            try
            {
                var attributes = File.GetAttributes(databasePath);
                // A directory or reparse point at the database path throws, so the outer catch
                // returns 1 instead of treating it as absent.
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                    throw new IOException("The Guardian database path is not a regular file.");
            }
            catch (FileNotFoundException)
            {
                // A missing file or missing parent directory means nothing needs restoring, so
                // uninstall passes.
                return new(0, "Guardian 저장소가 없습니다. 설치 제거 확인을 통과했습니다.");
            }
            catch (DirectoryNotFoundException)
            {
                return new(0, "Guardian 저장소가 없습니다. 설치 제거 확인을 통과했습니다.");
            }

            using var store = new GuardianStore(dataDirectory, true);
            return store.HasUnresolvedLiveNetworkActions()
                ? new(3, "아직 복원이 확인되지 않은 실제 네트워크 조치가 있습니다. Guardian의 조치 화면에서 해당 방화벽 조치를 되돌리고 복원 결과를 확인한 뒤 설치 제거를 다시 실행하세요. 데이터나 방화벽 규칙은 변경하지 않았습니다.")
                : new(0, "미복원 실제 네트워크 조치가 없습니다. 설치 제거 확인을 통과했습니다. 데이터나 방화벽 규칙은 변경하지 않았습니다.");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any failure except out-of-memory blocks uninstall, and only the redacted exception
            // type name is appended, never its message.
            return new(
                1,
                "Guardian 조치 기록을 읽거나 검증할 수 없어 설치 제거를 허용하지 않습니다. "
                + EvidenceRedactor.Redact(exception.GetType().Name)
                + ". 데이터 디렉터리와 현재 Windows 계정을 확인하세요.");
        }
    }
}
