/*
 * Schedules a Quartz job type either every N seconds or on a cron expression. Each method takes
 * the scheduler from StdSchedulerFactory, adds the job with its trigger and then starts the
 * scheduler. The methods are async void, so callers cannot await them or catch their exceptions.
 */
using Quartz;
using Quartz.Impl;

namespace Helper
{
    public class QuartzHelper
    {
        public static async void ExecuteInterval<T>(int seconds, object obj) where T : IJob
        {
            // 使用 SimpleSchedule 且工作每 interval_seconds 秒執行一次
            var scheduler = await new StdSchedulerFactory().GetScheduler();
           
            // 取得沒有參數的工作
            var job = JobBuilder.Create<T>().Build();

            // Stored under the key "setting" in the job's JobDataMap, where the job can read it
            // from its execution context.
            job.JobDataMap.Put("setting", obj);

            // Fires immediately and then repeats without end, e.g. seconds = 30 fires at 0 s, 30
            // s, 60 s and so on.
            var trigger = TriggerBuilder.Create().StartNow().WithSimpleSchedule(x =>
           {
               x.WithIntervalInSeconds(seconds).RepeatForever();
           }).Build();

            // 讓排程器根據 trigger 的設定時間來觸發執行 job
            await scheduler.ScheduleJob(job, trigger);
            await scheduler.Start();
        }

        public static async void ExecuteInterval<T>(int seconds) where T : IJob
        {
            // 使用 SimpleSchedule 且工作每 interval_seconds 秒執行一次
            var scheduler = await new StdSchedulerFactory().GetScheduler();

            // 取得沒有參數的工作
            var job = JobBuilder.Create<T>().Build();

            var trigger = TriggerBuilder.Create().StartNow().WithSimpleSchedule(x =>
            {
                x.WithIntervalInSeconds(seconds).RepeatForever();
            }).Build();

            // 讓排程器根據 trigger 的設定時間來觸發執行 job
            await scheduler.ScheduleJob(job, trigger);
            await scheduler.Start();
        }


        public static async void ExecuteByCron<T>(string cronExpression) where T : IJob
        {
            var scheduler = await new StdSchedulerFactory().GetScheduler();
            var job = JobBuilder.Create<T>().Build();
            // An invalid cron string throws while the trigger is built, before anything is
            // scheduled.
            var trigger = (ICronTrigger)TriggerBuilder.Create().WithCronSchedule(cronExpression).Build();
            await scheduler.ScheduleJob(job, trigger);

            await scheduler.Start();
        }
    }
}
