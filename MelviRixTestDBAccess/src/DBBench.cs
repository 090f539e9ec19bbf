/*
 * Stores bench settings in the database and reads them back. Each bench is split across a node
 * row, a bench row and terminal rows. Writes go through DBNode first and then save the bench and
 * its terminals on the same context, so a SaveChanges inside DBNode also commits whatever that
 * context already holds pending. Add, Delete, Update and Insert take DBLocker's lock as writers,
 * and the reads take it as readers. Nested calls, such as GetItems into GetItem or Add into
 * DBNode.Add, ask for the same lock again on the same thread. Export chooses Update or Insert by
 * whether GetItem finds the bench.
 */
using MelviRix.Log;
using MelviRix.Test.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace MelviRix.Test.DBAccess
{
    public class DBBench
    {
        /// <summary>
        /// Inserts a new bench with freshly generated ids for its node, its bench row and each
        /// terminal. It returns true only if the bench save counted exactly one row and the
        /// terminal save did not throw. addedID carries the new bench id whenever the bench save
        /// does not throw.
        /// </summary>
        public static bool Add(ConfigdataEntities context, BenchSetting setting, out long addedID)
        {
            bool isSucceed = false;
            using (WriterLockWrapper writerLock = new WriterLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                // DBNode.Add saves the node row by itself and returns its id, or -1 if that save
                // failed; RefID is the value DBNode.Update later uses to find this node.
                setting.RefID = DBNode.Add(context, setting);
                addedID = -1;

                TBBench model = new TBBench();
                DataConvertor.Convert(setting, model);
                model.id = DBGuid.MakeId();

                context.TBBench.AddObject(model);
                try
                {
                    // Only the bench row is pending here, because DBNode.Add already saved the
                    // node, so exactly one saved row means success.
                    isSucceed = (context.SaveChanges() == 1);
                    addedID = model.id;
                }
                catch (Exception e) { LogWriter.Instance.WriteToLog(e); }

                // Terminals are written only after the bench save succeeded; a failure in this
                // second save is logged and makes the method return false.
                if ((isSucceed) && (setting.Terminals != null))
                {
                    foreach (BenchTerminalSetting terminalSetting in setting.Terminals)
                    {
                        TBTerminal terminal = new TBTerminal();
                        // The ids are written back into the caller's terminal settings, so after
                        // the call they match the stored rows.
                        terminalSetting.ID = DBGuid.MakeId();
                        terminalSetting.BenchID = model.id;

                        DataConvertor.Convert(terminalSetting, terminal);

                        context.TBTerminal.AddObject(terminal);
                    }

                    // The row count of this save is not checked; only an exception turns the
                    // result to false.
                    try { context.SaveChanges(); }
                    catch (Exception e) { LogWriter.Instance.WriteToLog(e); isSucceed = false; }
                }
            }

            return isSucceed;
        }

        /// <summary>
        /// Removes the bench's node, its terminals and the bench row. DBNode.Delete saves by
        /// itself, so the node is already gone if the later save fails. The terminal delete runs
        /// even when no bench row matches. The result is true when the last save counts at least
        /// one row.
        /// </summary>
        public static bool Delete(ConfigdataEntities context, long id)
        {
            bool isSucceed = false;
            using (WriterLockWrapper writerLock = new WriterLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                TBBench model = context.TBBench.Where(b => b.id == id).SingleOrDefault();
                if ((model != null) && (model.id > 0))
                {
                    DBNode.Delete(context, model.nodeId);
                }

                // Both deletions are only queued here; the single SaveChanges below commits them
                // together.
                context.TBTerminal.Where(t => t.benchId == id).ToList().ForEach(context.DeleteObject);
                context.TBBench.Where(b => b.id == id).ToList().ForEach(context.DeleteObject);

                try { isSucceed = (context.SaveChanges() >= 1); }
                catch (Exception e) { LogWriter.Instance.WriteToLog(e); }
            }
            return isSucceed;
        }

        /// <summary>
        /// Brings the stored terminals in line with setting.Terminals. Rows whose id is absent from
        /// the setting are deleted, rows with matching ids are overwritten, and terminals without a
        /// stored row get a new id and this bench's id. The node and bench rows are updated only if
        /// the bench exists; otherwise this method saves nothing and returns false.
        /// </summary>
        public static bool Update(ConfigdataEntities context, BenchSetting setting)
        {
            bool isSucceed = false;
            using (WriterLockWrapper writerLock = new WriterLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                List<TBTerminal> modelTerminals = context.TBTerminal.Where(t => t.benchId == setting.ID).ToList();
                foreach (TBTerminal terminal in modelTerminals)
                {
                    if (!ContainTerminal(setting, terminal.id))
                    {
                        context.DeleteObject(terminal);
                    }
                }

                foreach (BenchTerminalSetting terminal in setting.Terminals)
                {
                    // Each terminal costs one query, and a terminal whose id matches no row is
                    // treated as new.
                    TBTerminal model = context.TBTerminal.Where(t => t.id == terminal.ID).SingleOrDefault();
                    if ((model != null) && (model.id > 0))
                    {
                        DataConvertor.Convert(terminal, model);
                    }
                    else
                    {
                        model = new TBTerminal();
                        terminal.ID = DBGuid.MakeId();
                        terminal.BenchID = setting.ID;
                        DataConvertor.Convert(terminal, model);
                        context.TBTerminal.AddObject(model);
                    }
                }

                TBBench bench = context.TBBench.Where(b => b.id == setting.ID).SingleOrDefault();
                if ((bench != null) && (bench.id > 0))
                {
                    // When it finds the node, DBNode.Update saves through this same context, which
                    // also commits the terminal changes queued above; the save below then counts
                    // only the bench changes still pending.
                    DBNode.Update(context, setting);
                    DataConvertor.Convert(setting, bench);
                    try { isSucceed = (context.SaveChanges() >= 1); }
                    catch (Exception e) { LogWriter.Instance.WriteToLog(e); }
                }
            }
            return isSucceed;
        }

        /// <summary>
        /// Builds a full BenchSetting from the bench row, its node row and its terminals. It
        /// returns false and leaves setting null when no bench row with a positive id matches.
        /// </summary>
        public static bool GetItem(ConfigdataEntities context, long id, out BenchSetting setting)
        {
            bool isSucceed = false;
            setting = null;
            using (ReaderLockWrapper readerLock = new ReaderLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                BenchSetting item = new BenchSetting();
                TBBench bench = context.TBBench.Where(b => b.id == id).SingleOrDefault();
                if ((bench != null) && (bench.id > 0))
                {
                    DataConvertor.Convert(bench, item);
                    // Node fields, display name included, are loaded into the same object, since a
                    // BenchSetting is passed where a Node is expected.
                    DBNode.GetItem(context, bench.nodeId, item);

                    // Terminals come back sorted by terminal number: stored numbers 3, 1, 2 are
                    // added as 1, 2, 3.
                    List<TBTerminal> modelTerminals = context.TBTerminal.Where(t => t.benchId == id).OrderBy(terminal => terminal.terminalNo).ToList();
                    foreach (TBTerminal modelTerminal in modelTerminals)
                    {
                        BenchTerminalSetting terminal = new BenchTerminalSetting();
                        DataConvertor.Convert(modelTerminal, terminal);
                        // A terminal whose channel id matches no row keeps its default Channel
                        // contents.
                        TBChannel channel = context.TBChannel.Where(c => c.id == terminal.ChID).FirstOrDefault();
                        if ((channel != null) && (channel.id > 0))
                        {
                            DataConvertor.Convert(channel, terminal.Channel);
                        }
                        item.Terminals.Add(terminal);
                    }
                    setting = item;
                    isSucceed = true;
                }
            }
            return isSucceed;
        }

        /// <summary>
        /// Lists the benches in the order of their nodes' orderNo. The inner join leaves out a
        /// bench whose node row is missing. Each bench is then reloaded through GetItem, which runs
        /// several queries per bench.
        /// </summary>
        public static void GetItems(ConfigdataEntities context, out ObservableCollection<BenchSetting> settingList)
        {
            using (ReaderLockWrapper readerLock = new ReaderLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                ObservableCollection<BenchSetting> benchs = new ObservableCollection<BenchSetting>();
                context.TBBench.Join(context.TBNode, b => b.nodeId, n => n.id, (b, n) => new { b, n }).OrderBy(h => h.n.orderNo).
                    Select(h => h.b).ToList().ForEach((b) =>
                    {
                        BenchSetting bench;
                        GetItem(context, b.id, out bench);
                        benchs.Add(bench);
                    });
                settingList = benchs;
            }
        }

        /// <summary>
        /// Upserts by setting.ID: Update runs when GetItem finds the bench, and otherwise Insert
        /// stores the setting with the ids it already carries.
        /// </summary>
        public static bool Export(ConfigdataEntities context, BenchSetting setting)
        {
            bool isSucceed = false;
            BenchSetting retSetting = null;
            if ((GetItem(context, setting.ID, out retSetting)) && (retSetting != null))
            {
                isSucceed = Update(context, setting);
            }
            else
            {
                isSucceed = Insert(context, setting);
            }

            return isSucceed;
        }

        /// <summary>
        /// Unlike Add, no ids are generated: node, bench and terminals keep the ids in the setting,
        /// and only each terminal's BenchID is set.
        /// </summary>
        public static bool Insert(ConfigdataEntities context, BenchSetting setting)
        {
            bool isSucceed = false;
            using (WriterLockWrapper writerLock = new WriterLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                isSucceed = DBNode.Insert(context, setting);

                TBBench model = new TBBench();
                DataConvertor.Convert(setting, model);

                context.TBBench.AddObject(model);
                try
                {
                    // DBNode.Insert has already saved the node, so only the bench row should be
                    // pending here.
                    isSucceed = (context.SaveChanges() == 1);
                }
                catch (Exception e) { LogWriter.Instance.WriteToLog(e); isSucceed = false; }

                if ((isSucceed) && (setting.Terminals != null))
                {
                    foreach (BenchTerminalSetting terminalSetting in setting.Terminals)
                    {
                        TBTerminal terminal = new TBTerminal();
                        terminalSetting.BenchID = model.id;
                        DataConvertor.Convert(terminalSetting, terminal);

                        context.TBTerminal.AddObject(terminal);
                    }

                    try { context.SaveChanges(); }
                    catch (Exception e) { LogWriter.Instance.WriteToLog(e); isSucceed = false; }
                }
            }

            return isSucceed;
        }

        /// <summary>
        /// Returns true if setting.Terminals holds the id; two entries with the same id make
        /// SingleOrDefault throw InvalidOperationException.
        /// </summary>
        private static bool ContainTerminal(BenchSetting setting, long terminalID)
        {
            return (setting.Terminals.Where(t => t.ID == terminalID).SingleOrDefault() != null);
        }
   }
}
