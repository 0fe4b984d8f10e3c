/*
 * Seeds the store once with a fixed synthetic workstation timeline and the incidents derived from
 * it. It builds an in-memory list of inert events for several process stories and replays them
 * through IncidentEngine. It then reads the resulting incidents back, adjusts some of them and
 * saves them all. Finally it registers a demo device whose sensor counts come from the same list
 * and writes an audit entry. The version marker is written last, so a run that stops earlier is
 * redone in full on the next call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Guardian.Core;

namespace Guardian.Infrastructure;

public static class DemoScenario
{
    public static void Seed(GuardianStore store)
    {
        // Seeding is skipped only when the marker is exactly "1.0"; an absent or different value
        // falls through and rebuilds the whole scenario.
        if (store.GetValue("demo:seed-version") == "1.0") return;
        // A stored anchor is reused when it parses, otherwise the current UTC time is used. Every
        // event time is an offset in minutes from this anchor, so a rerun after an interrupted
        // seed reproduces the same timeline.
        var now = DateTimeOffset.TryParse(store.GetValue("demo:seed-anchor"), out var a) ? a : DateTimeOffset.UtcNow;
        store.SetValue("demo:seed-anchor", now.ToString("O"));
        var rows = new List<GuardianEvent>();
        // Prefixing with the boot id means events passing the same process name share one instance
        // id, and a parent name resolves to that same instance.
        static string Id(string name) => "demo-boot-2026:" + name;
        // ProcessId is 3000 plus the rows already added, so each event gets a different pid even
        // within one instance: the first event gets 3000 and the second 3001. IngestTime is the
        // anchor for every event, and a null data argument becomes an empty dictionary.
        void Event(string sequence, string process, string image, string kind, int minute,
            string summary, Dictionary<string,string>? data = null, string? parent = null)
        {
            rows.Add(new GuardianEvent {
                EventId="demo-" + sequence, Source="synthetic-demo", SourceVersion="1.0",
                DeviceId="demo-workstation-01", BootId="demo-boot-2026",
                ProcessInstanceId=Id(process), ParentProcessInstanceId=parent is null?null:Id(parent),
                ProcessId=3000+rows.Count, Image=image, Kind=kind, Summary=summary,
                EventTime=now.AddMinutes(minute), IngestTime=now, Data=data ?? [], IsDemo=true });
        }
        var word = @"C:\Program Files\Microsoft Office\root\Office16\WINWORD.EXE";
        Event("doc-01","office-001",word,"process_start",-42,"[데모] 견적서 문서를 여는 Word 실행");
        // Passing "office-001" as parent links this PowerShell instance to the Word instance
        // started a minute earlier; the following script-001 events repeat the same parent.
        Event("doc-02","script-001",@"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe","process_start",-41,
            "[데모] Word 자식 PowerShell 프로세스 실행",new(){["commandLine"]="powershell.exe -File [synthetic-script].ps1",["startTime"]=now.AddMinutes(-41).ToString("O")},"office-001");
        Event("doc-03","script-001",@"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe","file_create",-40,"[데모] 사용자 임시 경로에 실행 파일 생성",new(){["targetFilename"]=@"C:\Users\[user]\AppData\Local\Temp\invoice-helper.exe"},"office-001");
        Event("doc-04","script-001",@"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe","persistence_change",-39,"[데모] Run 키에 InvoiceHelper 자동 시작 값 추가",new(){["targetObject"]=@"HKCU\Software\Microsoft\Windows\CurrentVersion\Run\InvoiceHelper"},"office-001");
        Event("doc-05","script-001",@"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe","network_connect",-38,"[데모] 문서 보조 프로세스에서 203.0.113.42:443 연결",new(){["destinationIp"]="203.0.113.42",["destinationHostname"]="document-sync.example",["destinationPort"]="443",["protocol"]="tcp"},"office-001");
        var app=@"C:\Users\[user]\AppData\Local\NoteSpace\update-service.exe";
        // The update chain has no parent argument, so its events carry a null
        // ParentProcessInstanceId.
        Event("update-01","updater-002",app,"process_start",-116,"[데모] 사용자 경로에서 NoteSpace 업데이트 서비스 실행");
        Event("update-02","updater-002",app,"persistence_change",-114,"[데모] NoteSpaceUpdate 자동 시작 등록",new(){["targetObject"]=@"HKCU\Software\Microsoft\Windows\CurrentVersion\Run\NoteSpaceUpdate"});
        Event("update-03","updater-002",app,"network_connect",-113,"[데모] updates.notespace.example:443 연결",new(){["destinationIp"]="198.51.100.18",["destinationHostname"]="updates.notespace.example",["destinationPort"]="443"});
        var ps=@"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe";
        Event("security-01","maintenance-003",ps,"process_start",-190,"[데모] 관리 스크립트 실행");
        Event("security-02","maintenance-003",ps,"security_change",-189,
            "[데모] Defender 제외 경로 설정 변경 이벤트",new(){["changeType"]="exclusion_added",["targetObject"]=@"C:\BuildCache",["outcome"]="observed_configuration_event"});
        var renderer=@"C:\Users\[user]\Downloads\render-worker.exe";
        Event("resource-01","worker-004",renderer,"process_start",-310,"[데모] 다운로드 경로의 렌더 작업 프로그램 실행");
        // Five samples fall at minutes -308 to -304, with CPU values 92 to 96. The values are
        // formatted with the invariant culture so the stored strings do not depend on the host
        // locale.
        for(int i=0;i<5;i++) Event("resource-cpu-"+i,"worker-004",renderer,"resource_usage",-308+i,
            $"[데모] CPU 사용률 {92+i}% 샘플",new(){["cpuPercent"]=(92+i).ToString(System.Globalization.CultureInfo.InvariantCulture),["sampleSeconds"]="60"});
        Event("resource-02","worker-004",renderer,"network_connect",-303,"[데모] pool.research.example:3333 연결",new(){["destinationIp"]="192.0.2.66",["destinationHostname"]="pool.research.example",["destinationPort"]="3333",["protocol"]="stratum+tcp"});
        var av=@"C:\Users\[user]\AppData\Local\Temp\sample-helper.exe";
        Event("av-01","helper-005",av,"process_start",-75,"[데모] 임시 경로의 보조 프로세스 실행");
        Event("av-02","helper-005",av,"antivirus_detection",-74,
            "[데모] 가상 백신 탐지: Synthetic.TestScenario (실제 악성코드 아님)",new(){["threatName"]="Synthetic.TestScenario",["actionStatus"]="detection_only"});
        Event("av-03","helper-005",av,"network_connect",-72,
            "[데모] 백신 탐지 기록 후 198.51.100.25:443 연결 관찰",new(){["destinationIp"]="198.51.100.25",["destinationPort"]="443"});
        var deploy=@"C:\Program Files\Acme\deploy-helper.exe";
        Event("deploy-01","deploy-006",deploy,"process_start",-520,"[데모] 승인된 사내 배포 작업 실행");
        Event("deploy-02","deploy-006",deploy,"file_create",-519,"[데모] 배포 패키지에서 helper.dll 생성",new(){["targetFilename"]=@"C:\Program Files\Acme\helper.dll"});
        Event("deploy-03","deploy-006",deploy,"persistence_change",-518,"[데모] AcmeAgent 서비스 등록",new(){["targetObject"]=@"HKLM\System\CurrentControlSet\Services\AcmeAgent"});
        Event("deploy-04","deploy-006",deploy,"network_connect",-517,"[데모] packages.acme.example:443 연결",new(){["destinationIp"]="192.0.2.10",["destinationPort"]="443"});
        // Twenty-four sessions start 54 minutes apart: i=0 starts at -1380 and i=23 at -138. Each
        // session connects at start+1 and stops at start+20, under ids normal-000 to normal-023.
        for(int i=0;i<24;i++)
        {
            var id="normal-"+i.ToString("D3"); var minute=-1380+i*54;
            Event("normal-start-"+i,id,@"C:\Program Files\Microsoft VS Code\Code.exe","process_start",minute,"[데모] 개발 도구 실행 · 단독 정상 대조군");
            Event("normal-network-"+i,id,@"C:\Program Files\Microsoft VS Code\Code.exe","network_connect",minute+1,"[데모] 개발 서버 localhost:3000 연결",new(){["destinationIp"]="127.0.0.1",["destinationPort"]="3000"});
            Event("normal-stop-"+i,id,@"C:\Program Files\Microsoft VS Code\Code.exe","process_stop",minute+20,"[데모] 개발 도구 정상 종료");
        }
        // Replay turns the event list into incidents in the store, which the loop below then reads
        // back.
        new IncidentEngine(store).Replay(rows);
        foreach (var incident in store.GetIncidents(true))
        {
            // Incidents are matched by a case-insensitive substring of the image path.
            // Deploy-helper incidents are resolved with feedback and a report, update-service ones
            // are set to reviewing, and all others keep their status.
            if (incident.Image.Contains("deploy-helper", StringComparison.OrdinalIgnoreCase))
            {
                incident.Status="resolved";
                incident.Feedback="[데모] 이번 실행은 사내 배포 작업으로 확인했습니다. 다른 버전·실행·행동을 허용하지 않습니다.";
                // The report cites at most the first four evidence events, each under its own
                // event id. CompletedAt is the anchor minus 510 minutes, which falls after the
                // deploy events at -520 to -517.
                incident.Investigation=new InvestigationReport{
                    Status="local_only", Provider="local", Summary="[데모] 배포 작업과 일치하는 사용자 설명이 기록되었습니다. 전역 허용 규칙은 생성되지 않았습니다.",
                    ObservedFacts=store.GetEvidence(incident).Take(4).Select(e=>new ObservedFact{Text=e.Summary,EvidenceIds=[e.EventId]}).ToList(),
                    Hypotheses=[new Hypothesis{Kind="benign",Explanation="사용자가 설명한 사내 소프트웨어 배포가 관찰된 파일·서비스·연결을 설명할 수 있습니다.",EvidenceIds=incident.EvidenceIds}],
                    MissingEvidence=["배포 승인 기록과 서명 검증"],
                    Uncertainty="합성 데모이며 외부 평판을 조회하지 않았습니다.",CompletedAt=now.AddMinutes(-510)};
            }
            else if (incident.Image.Contains("update-service", StringComparison.OrdinalIgnoreCase)) incident.Status="reviewing";
            // Every returned incident is saved, including the unmodified ones.
            store.SaveIncident(incident);
        }
        // Sensor counts are taken from the rows. Process gives 31 starts plus 24 stops, 55 in all,
        // and network gives 29. File and autostart give 5, and the fixed count of 1 matches the
        // single antivirus_detection event.
        store.SaveDevice(new DeviceInfo{DeviceId="demo-workstation-01",Name="GUARDIAN · 데모 워크스테이션",OsVersion="Windows 11 · 합성 데이터",AgentVersion="0.1.0",IsDemo=true,LastSeen=now,Sensors=
        [
            new SensorCapability{Id="demo-process",Name="프로세스 이벤트",Status="available",Description="합성 시나리오. 실제 센서 상태가 아닙니다.",EventCount=rows.Count(x=>x.Kind is "process_start" or "process_stop"),LastEventAt=now.AddMinutes(-20),DroppedEvents=0},
            new SensorCapability{Id="demo-network",Name="네트워크 연결",Status="limited",Description="합성 연결 메타데이터. 내용·전송량 미수집.",EventCount=rows.Count(x=>x.Kind=="network_connect"),LastEventAt=now.AddMinutes(-38),DroppedEvents=0},
            new SensorCapability{Id="demo-file",Name="파일·자동 시작",Status="limited",Description="선별 생성·레지스트리 합성 이벤트. 전체 파일 I/O 아님.",EventCount=rows.Count(x=>x.Kind is "file_create" or "persistence_change"),LastEventAt=now.AddMinutes(-39)},
            new SensorCapability{Id="demo-defender",Name="백신 이벤트",Status="available",Description="가상의 백신 기록입니다. 실제 탐지·치료 없음.",EventCount=1,LastEventAt=now.AddMinutes(-74)},
            new SensorCapability{Id="demo-threat",Name="위협 정보 조회",Status="disabled",Description="공급자 미연결. 알려진 악성 여부를 확인하지 않았습니다."}]});
        // rows.Count here is 96: 24 scenario events plus 72 from the normal sessions.
        store.Audit("demo","demo.seeded","demo-workstation-01",$"Synthetic demonstration seeded: {rows.Count} inert events. No host activity performed.");
        // Writing the marker only after all other writes succeed keeps a partial seed from being
        // treated as complete.
        store.SetValue("demo:seed-version","1.0");
    }
}
