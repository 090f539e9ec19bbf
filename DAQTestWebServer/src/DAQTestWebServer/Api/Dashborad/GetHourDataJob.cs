/*
 * Quartz job that refreshes the dashboard statistics through HttpApi.RefreshData on a thread-pool
 * task. DisallowConcurrentExecution keeps a slow refresh from overlapping the next trigger.
 */
using System;
using Quartz;
using System.Threading.Tasks;
using MelviRix.Packet;

namespace DAQTestWebServer.Api.Dashborad
{
    /// <summary>
    /// 定時更新 Server 的統計資料
    /// </summary>
    [DisallowConcurrentExecution]//要加，否則會併發執行，
    public class GetHourDataJob : IJob
    {
        /// <summary>
        /// 更新當天的資料
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public async Task Execute(IJobExecutionContext context)
        {
            await Task.Run(() =>
            {
                // Exceptions are caught inside the task and written to the console and the event
                // log, so a failed refresh does not fault the job.
                try
                {
                    HttpApi.RefreshData(true);
                    
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message + ex.StackTrace);
                    MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, ex.Message + ex.StackTrace);
                  
                }
            });
        }
    }
}
