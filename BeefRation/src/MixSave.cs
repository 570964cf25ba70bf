/*
 * Saves a mixed feed and its lines through session.Database and reports the outcome as a Result. A
 * feed that is new or used by no other formula is updated in place. A feed already used by another
 * formula is not overwritten. Instead the user is asked in a loop for a name, a copy is saved, and
 * only the formula in exceptFormulaId is pointed at the copy. When prompting is not allowed, that
 * case returns Deferred so the caller can retry later with a window.
 */
using System.Windows;
using BeefRation.Core;

namespace BeefRation;

/// <summary>混合饲料的保存。</summary>
internal static class MixSave
{
    public enum Result { Saved, Created, Cancelled, Deferred }

    /// <summary>保存一份混合饲料；要改到已有日期粮里用过的一份时，另保成新的一份，由配方改去指向它。</summary>
    public static Result Persist(AppSession session, Window? owner, MixedFeedRecord feed,
        IReadOnlyList<MixedFeedLineRecord> lines, double batchKg, long? exceptFormulaId,
        bool allowPrompt, string kind, string reservedName)
    {
        feed.FarmId ??= session.Farm?.Id;
        // An Id of 0 means the feed has never been stored, so the usage check is skipped and it is
        // simply inserted.
        var usedElsewhere = feed.Id != 0 && session.Database.MixedFeedUsedElsewhere(session.User.Id, feed.Id, exceptFormulaId);
        if (usedElsewhere && !allowPrompt)
            return Result.Deferred;
        if (!usedElsewhere)
        {
            feed.BatchKg = batchKg;
            return Ui.Guard(() =>
            {
                // The returned id is assigned before the lines are written, so a newly inserted
                // feed gets its lines under its new id.
                feed.Id = session.Database.SaveMixedFeed(feed);
                session.Database.ReplaceMixedFeedLines(feed.Id, lines);
            }) ? Result.Saved : Result.Cancelled;
        }

        // 已用过，生成新的来保存，而不是改坏原有的那份
        var baseName = feed.Name.Equals(reservedName, StringComparison.Ordinal) ? reservedName + "复本" : feed.Name;
        // Kept because RetargetFormulaMix needs the id the formula currently points to.
        var oldId = feed.Id;
        while (true)
        {
            var name = Ui.Ask(owner, $"生成新{kind}", $"此{kind}已用于其他日粮配方，请为新{kind}命名", baseName);
            if (name == null) return Result.Cancelled;
            // This check ignores case, while the default name above was chosen with an exact
            // comparison; a rejected name re-opens the prompt.
            if (name.Equals(reservedName, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show($"新{kind}名称不能与原{kind}相同。", "肉牛日粮配方");
                continue;
            }
            long newId = 0;
            var created = new MixedFeedRecord
            {
                UserId = feed.UserId,
                FarmId = session.Farm?.Id ?? feed.FarmId,
                Name = name, BatchKg = batchKg, Notes = feed.Notes,
            };
            if (Ui.Guard(() =>
            {
                newId = session.Database.SaveMixedFeed(created);
                session.Database.ReplaceMixedFeedLines(newId, lines);
                if (exceptFormulaId is { } rid)
                    session.Database.RetargetFormulaMix(rid, oldId, newId);
            }))
            {
                // The caller's record switches to the copy only after all writes succeed, so on
                // failure it still describes the original.
                feed.Id = newId;
                feed.Name = name;
                feed.BatchKg = batchKg;
                var where = exceptFormulaId != null ? "当前配方已改用它，其他配方仍使用原来的。" : "其他日粮配方仍使用原来的。";
                MessageBox.Show($"已生成新{kind}“{name}”。{where}", "肉牛日粮配方");
                return Result.Created;
            }
            // After a failed save, the typed name becomes the next prompt's default.
            baseName = name;
        }
    }
}
