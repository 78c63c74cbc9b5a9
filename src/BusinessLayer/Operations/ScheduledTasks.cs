using System;
using System.Data.SqlClient;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Result of a scheduled task run (dbo.SCHED_ScheduledTaskRun.intTaskResult); 1 is success,
    /// 2, 3 and 4 are failures. The checks read each result above TASK_RESULT_FAILED that is not
    /// TASK_RESULT_DONE as a failed run.
    /// </summary>
    public enum TaskRunResultEnum
    {
        TASK_RESULT_FAILED = 0,
        TASK_RESULT_DONE = 1
    }

    /// <summary>
    /// A task planned by the scheduler (a row of dbo.SCHED_ScheduledTask).
    /// </summary>
    public class ScheduledTask
    {
        public int IDScheduledTask { get; internal set; }
        public string Name { get; internal set; }
        public bool IsEnabled { get; internal set; }
    }

    /// <summary>
    /// One run of a scheduled task (a row of dbo.SCHED_ScheduledTaskRun) with its task.
    /// </summary>
    public class ScheduledTaskRun
    {
        public int IDScheduledTaskRun { get; internal set; }
        public int IDScheduledTask { get; internal set; }

        /// <summary>
        /// When the run started.
        /// </summary>
        public DateTime Run { get; internal set; }

        public TaskRunResultEnum TaskResult { get; internal set; }
        public string LastErrorDesc { get; internal set; }
        public ScheduledTask ScheduledTask { get; internal set; }
    }

    /// <summary>
    /// Scheduled tasks, filterable by IsEnabled and orderable by Name.
    /// </summary>
    public class ScheduledTaskCollection : DBFilteredCollection<ScheduledTask>
    {
        public ScheduledTaskCollection(BusinessCore businessCore, string name)
            : base(businessCore, name)
        {
        }

        protected override string FromClause
        {
            get { return "dbo.SCHED_ScheduledTask"; }
        }

        protected override string SelectColumns
        {
            get { return "intIDScheduledTask, strName, bitIsEnabled"; }
        }

        protected override string GetColumn(string field)
        {
            switch (field.ToLowerInvariant())
            {
                case "idscheduledtask": return "intIDScheduledTask";
                case "name": return "strName";
                case "isenabled": return "bitIsEnabled";
                default: return null;
            }
        }

        protected override ScheduledTask CreateItem(SqlDataReader reader)
        {
            ScheduledTask task = new ScheduledTask();
            task.IDScheduledTask = ReadInt(reader, 0);
            task.Name = ReadString(reader, 1);
            task.IsEnabled = ReadNullableBool(reader, 2) ?? false;
            return task;
        }
    }

    /// <summary>
    /// Runs of scheduled tasks with their tasks, filterable by TaskRunStart, TaskRunResult and
    /// IDScheduledTask.
    /// </summary>
    public class ScheduledTaskRunCollection : DBFilteredCollection<ScheduledTaskRun>
    {
        public ScheduledTaskRunCollection(BusinessCore businessCore, string name)
            : base(businessCore, name)
        {
        }

        protected override string FromClause
        {
            get { return "dbo.SCHED_ScheduledTaskRun AS r LEFT JOIN dbo.SCHED_ScheduledTask AS t ON t.intIDScheduledTask = r.intIDScheduledTask"; }
        }

        protected override string SelectColumns
        {
            get { return "r.intIDScheduledTaskRun, r.intIDScheduledTask, r.datRun, r.intTaskResult, r.strLastErrorDesc, t.strName, t.bitIsEnabled"; }
        }

        protected override string GetColumn(string field)
        {
            switch (field.ToLowerInvariant())
            {
                case "idscheduledtaskrun": return "r.intIDScheduledTaskRun";
                case "idscheduledtask": return "r.intIDScheduledTask";
                case "taskrunstart":
                case "run": return "r.datRun";
                case "taskrunresult":
                case "taskresult": return "r.intTaskResult";
                default: return null;
            }
        }

        protected override ScheduledTaskRun CreateItem(SqlDataReader reader)
        {
            ScheduledTaskRun run = new ScheduledTaskRun();
            run.IDScheduledTaskRun = ReadInt(reader, 0);
            run.IDScheduledTask = ReadInt(reader, 1);
            run.Run = ReadDateTime(reader, 2);
            run.TaskResult = (TaskRunResultEnum)ReadInt(reader, 3);
            run.LastErrorDesc = ReadString(reader, 4) ?? string.Empty;

            ScheduledTask task = new ScheduledTask();
            task.IDScheduledTask = run.IDScheduledTask;
            task.Name = ReadString(reader, 5) ?? ("#" + run.IDScheduledTask);
            task.IsEnabled = ReadNullableBool(reader, 6) ?? false;
            run.ScheduledTask = task;
            return run;
        }
    }
}
