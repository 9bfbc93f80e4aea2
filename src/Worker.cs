/*
 * Every 30 seconds, finds the modem symlinks under /dev and reads the smstools status file, then
 * rebuilds the smstools setup when something has changed. A rebuild happens on the first cycle,
 * when the modem count or blocked count differs from the last rebuild, or when any modem is
 * reported failed. A rebuild stops smstools, clears its run logs, rewrites /etc/smsd.conf and
 * starts the service again. Between cycles the class keeps FirstRun and the two Old*Count
 * properties, and any exception resets FirstRun so the next cycle rebuilds again.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.Hosting;

namespace modemsearchNew
{
    public class Worker : BackgroundService
    {
        /// <summary>
        /// Starts true so the first cycle always rebuilds the config, and is set back to true after
        /// any exception.
        /// </summary>
        private bool FirstRun    { get; set; }  = true;
        private string Log_file_name    { get; set; } 
        /// <summary>
        /// Device count at the last successful rebuild, compared with each new scan.
        /// </summary>
        private int OldModemCount    { get; set; } 
        private int OldBlockedModemCount    { get; set; } 
        /// <summary>
        /// Counts consecutive cycles that found no modem link and goes back to zero as soon as one
        /// is found.
        /// </summary>
        private int NumberOfNoModemsCount    { get; set; } 
        private bool FoundModemAtSomePoint    { get; set; } 

        private readonly IHostApplicationLifetime _hostApplicationLifetime;

        /// <summary>
        /// 30000 ms, so 30 seconds between cycles.
        /// </summary>
        private readonly int SleepTime = 30000;

        public Worker(IHostApplicationLifetime HostApplicationLifetime)
        {
            _hostApplicationLifetime = HostApplicationLifetime;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // True when DOTNET_ENVIRONMENT contains "Development" in any case; the loop then runs
            // one cycle and the host is stopped.
            var DEBUG = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")?.Contains("Development", StringComparison.OrdinalIgnoreCase) == true;

            // Must be set before the first WriteToLogfile call; an assembly named X logs to
            // /var/log/X.log.
            Log_file_name = "/var/log/" + Assembly.GetExecutingAssembly().GetName().Name + ".log";
            while(!stoppingToken.IsCancellationRequested)
            {
                // An empty line separates each cycle in the log.
                await WriteToLogfile("");
            
                try
                {
                    var folderList = await Getallgsmmodemfolders();
                    // Must run even when nothing is rebuilt, because it also writes
                    // /mnt/ModemCount.
                    var modemStatus = await GetModemStatus(folderList);

                    if(folderList.Count == 0)
                    {
                        NumberOfNoModemsCount++;
                    }
                    else
                    {
                        NumberOfNoModemsCount = 0;
                        FoundModemAtSomePoint = true;
                    }
                    
                    // For example, if two modems were present at the last rebuild and three are
                    // found now, a rebuild runs. A failed modem forces a rebuild on every cycle
                    // for as long as the status file reports it.
                    if(FirstRun || folderList.Count != OldModemCount || modemStatus.BlockedModemCount != OldBlockedModemCount || modemStatus.FailedModemCount != 0)
                    {
                        await WriteToLogfile($"{GetTimeStamp()}: Stopping smstools...");

                        // The service is stopped before its config and logs are touched, and the
                        // rewritten config is read when it starts again.
                        Process.Start(new ProcessStartInfo(){WorkingDirectory="/sbin", FileName="service", Arguments="smstools stop"}).WaitForExit();
                        // Runs through sh so the shell expands the smsd_run_GSM* glob; -c stops
                        // truncate from creating files that do not exist.
                        Process.Start(new ProcessStartInfo(){WorkingDirectory="/usr/bin", FileName="sh", Arguments="-c \"truncate -c -s 0 /var/ramlog/smsd_run_GSM*\""}).WaitForExit();

                        // Without the status file, the next GetModemStatus falls back to the
                        // device count with zero failures until smstools writes a new one.
                        if(modemStatus.FailedModemCount != 0)
                            Process.Start(new ProcessStartInfo(){WorkingDirectory="/bin", FileName="rm", Arguments="-rf /var/spool/sms/stats/status"}).WaitForExit();

                        await Createsmsd(folderList);

                        await WriteToLogfile($"{GetTimeStamp()}: Starting smstools");
                        Process.Start(new ProcessStartInfo(){WorkingDirectory="/sbin", FileName="service", Arguments="smstools start"}).WaitForExit();
                        FirstRun = false;

                        // The counts are saved only after a complete restart, so a failed rebuild
                        // is attempted again on the next cycle.
                        OldBlockedModemCount = modemStatus.BlockedModemCount;
                        OldModemCount = folderList.Count;
                    }
                }
                catch (Exception ex)
                {
                    FirstRun = true;
                    await WriteToLogfile($"{GetTimeStamp()}: Error = {Environment.NewLine}{String.Join(Environment.NewLine, ex)}");
                }
                if(DEBUG)
                    break;

                // A stop request during the wait cancels the delay instead of waiting out the 30
                // seconds.
                await Task.Delay(SleepTime, stoppingToken);
            }

            // Reached after the DEBUG break or when the loop sees cancellation.
            _hostApplicationLifetime.StopApplication();
        }
        private static string GetTimeStamp() => DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"); 

        private async Task WriteToLogfile(string str)
        {
            // Console output happens only in an interactive session; the log file is always
            // appended to.
            if(Environment.UserInteractive)
                Console.WriteLine(str);
            await File.AppendAllTextAsync(Log_file_name , str + Environment.NewLine);
        } 

        /// <summary>
        /// Keeps only symbolic links named gsmmodem* (ReparsePoint) and deletes regular files that
        /// match the pattern. Names that differ only by case count once. The Nth link kept gets
        /// spool directory /mnt/flash/spool/GSMN, and Createsmsd relies on that same list order.
        /// </summary>
        private async Task<List<FileInfo>> Getallgsmmodemfolders()
        {
            var folderList = new List<FileInfo>();
            var port = 1;

            foreach(var file in Directory.GetFiles("/dev", "gsmmodem*"))
            {
                var fileinfo = new FileInfo(file);

                if(fileinfo.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    if(folderList.FirstOrDefault(x => x.Name.Equals(fileinfo.Name, StringComparison.OrdinalIgnoreCase)) is null)
                    {
                        folderList.Add(fileinfo);
                        // CreateDirectory does nothing if the directory exists; chmod 777 then
                        // opens it to any user.
                        Directory.CreateDirectory($"/mnt/flash/spool/GSM{port}");
                        Process.Start(new ProcessStartInfo(){WorkingDirectory="/bin", FileName="chmod", Arguments=$"777 /mnt/flash/spool/GSM{port}"}).WaitForExit();
                        port += 1;
                    }
                }
                else
                {
                    File.Delete(fileinfo.FullName);
                }
            }
            await WriteToLogfile($"{GetTimeStamp()}: Modem count from /dev/gsmmodem* is: {folderList.Count}");

            return folderList;
        }

        /// <summary>
        /// Counts taken from the smstools status file rows.
        /// </summary>
        private class ModemStatus
        {
            public int ModemCount {get; set;}
            public int BlockedModemCount {get; set;}
            public int FailedModemCount {get; set;}
        }

        /// <summary>
        /// Each row containing "GSM" is sorted into one count. A row without "ssi:" is failed. A
        /// row with Receiving, Sending or Idle followed by a comma is working. A row with
        /// "Blocked," is blocked. Any other row is failed. If the file is missing, ModemCount is
        /// the device count and the other two counts are zero.
        /// </summary>
        private async Task<ModemStatus> GetModemStatus(List<FileInfo> folderList)
        {
            var modemStatus = new ModemStatus();
            var FileName = "/var/spool/sms/stats/status";

            if(!File.Exists(FileName))
            {
                await WriteToLogfile(GetTimeStamp() + $": Could not open file {FileName} using modem count from /dev/gsmmodem*");
                modemStatus.ModemCount= folderList.Count;
            }
            else
            {                
                foreach(var row in File.ReadLines(FileName))
                {
                    if(row.Contains("GSM", StringComparison.OrdinalIgnoreCase))
                    {
                        if(!row.Contains("ssi:", StringComparison.OrdinalIgnoreCase))
                            modemStatus.FailedModemCount++;
                        else if(row.Contains("Receiving,", StringComparison.OrdinalIgnoreCase) || row.Contains("Sending,", StringComparison.OrdinalIgnoreCase) || row.Contains("Idle,", StringComparison.OrdinalIgnoreCase))
                            modemStatus.ModemCount++;
                        else if(row.Contains("Blocked,", StringComparison.OrdinalIgnoreCase))
                            modemStatus.BlockedModemCount++;
                        else
                            modemStatus.FailedModemCount++;
                    }
                }
                
                if(modemStatus.FailedModemCount != 0)
                {
                    // The whole status file is copied into the log so the failing rows can be
                    // seen.
                    await WriteToLogfile($"{GetTimeStamp()}" + Environment.NewLine + Environment.NewLine + File.ReadAllText(FileName) + Environment.NewLine);
                }
                await WriteToLogfile($"{GetTimeStamp()}: Modem count from {FileName} is: {modemStatus.ModemCount}");
            
                if(modemStatus.BlockedModemCount != 0)
                    await WriteToLogfile($"{GetTimeStamp()}: Blocked modem count from {FileName} is: {modemStatus.BlockedModemCount}");
                if(modemStatus.FailedModemCount != 0)
                    await WriteToLogfile($"{GetTimeStamp()}: Failed modem count from {FileName} is: {modemStatus.FailedModemCount}");
            }

            // Written in both branches, so it always holds the current working or fallback count.
            File.WriteAllText("/mnt/ModemCount",modemStatus.ModemCount.ToString());

            return modemStatus;
        }

        /// <summary>
        /// Builds the whole config as one string from three parts. The first is the global settings
        /// and a [default] section. The second is one [GSMn] section per link, pointing at
        /// /dev/&lt;link name&gt;. The last is the queue and provider sections. Indexes follow
        /// folderList order, so GSMn matches the spool directory made for the Nth link. With three
        /// links the header line reads "devices= GSM* 1-3".
        /// </summary>
        private async Task Createsmsd(List<FileInfo> folderList)
        {
            // write /etc/smsd.conf
            var result_str = $@"
# /etc/smsd.conf
#
devices= GSM* 1-{folderList.Count}

#
logfile = /var/log/smsd.log
loglevel = 5
log_response_time = yes
delaytime = 0
delaytime_mainprocess = 0
internal_combine = yes
receive_before_send = no
logtime_ms = 1
max_continuous_sending = 60
incoming_utf8 = yes
umask = 111
spool_directory_order = no
#
trust_outgoing = yes
#
autosplit = 3
#
#Timers for errors (specify how many seconds stop on error)
blocktime = 3
errorsleeptime = 3
#
#Directories
outgoing = /var/spool/sms/outgoing
checked = /var/spool/sms/checked
failed = /var/spool/sms/failed
incoming = /var/spool/sms/incoming
sent = /var/spool/sms/sent
stats = /var/spool/sms/stats
#
#Stats
stats_no_zeroes = yes
stats_interval = 0
#
#Signal quality
#status_signal_quality = yes
#status_interval = 1
#
[default]
baudrate = 921600
check_network = 2
detect_unexpected_input = no
hangup_incoming_call = yes
incoming = 2
mode = new
pin = ignore
pre_init = no
regular_run_interval = 60
regular_run_cmd = AT+CSQ
regular_run_loglevel = 7
voicecall_hangup_ath = yes
voicecall_ignore_modem_response = yes
eventhandler = /etc/sms/scripts/eventhandlerGSM1.sh
cs_convert_optical = no
#
#MODEM PROPERTIES
";
            for(var i = 0; i < folderList.Count ; i++)
            {
                result_str += $@"
[GSM{i+1}]
device = /dev/{folderList[i].Name}
queues = ALL,GSM{i+1}
regular_run_logfile = /var/ramlog/smsd_run_GSM{i+1}.log
#
";
            }
            result_str += @"
#END MODEM PROPERTIES
#
";

            // With no modems, no [queues] or [provider] section is written.
            if(folderList.Count > 0)
            {
                result_str += " \r\n[queues]\r\nALL = /mnt/flash/spool/all\r\n";
                for(int i = 1; i < folderList.Count+1 ; i++)
                    result_str += $"GSM{i} = /mnt/flash/spool/GSM{i}{Environment.NewLine}";

                result_str += "\r\n#\r\n[provider]\r\nALL = 0,1,2,3,4,5,6,7,8,9,s\r\n";

                for(int i = 1; i < folderList.Count+1 ; i++)
                    result_str += $"GSM{i} = 0,1,2,3,4,5,6,7,8,9,s{Environment.NewLine}";
            }

            await WriteToLogfile($"{GetTimeStamp()}" + ": Writing /etc/smsd.conf");
            // Replaces the whole file on each rebuild.
            File.WriteAllText("/etc/smsd.conf", result_str);

        }

    }
}
