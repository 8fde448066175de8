/*
 * Carries out a "move" or "bend" plan sent as JSON on the active Revit document, using types from
 * the listener assembly, and answers with a JSON success or error dictionary. Run refuses when the
 * listener is not loaded, reads "action" and hands the raw body to Move or Bend. Each of these
 * rejects an empty plan or one whose elements are all absent, then wraps the listener's call in a
 * TransactionGroup that is assimilated. Move rolls the group back when the listener does not
 * report Succeeded. Bend first writes the plan's orientation and transform into Run.GlobalData and
 * assimilates without checking a result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DataStructure;
using Newtonsoft.Json;

namespace BelmeBex
{
    // Applies a planned Move/Bend through the 001_ui apply code of the listener:
    //   {"action":"move","Coordinates":{"<unique id>":{"MinX":..,"MaxZ":..}}}  (a CoordinatesDto, mm)
    //   {"action":"bend","BendingSystems":[..],"Orientation":{..},"RotateTransform":[..]}  (a SaveSystemBendDict)
    // Each plan is one fix: one TransactionGroup, so one Ctrl+Z.
    internal static class ApplyLoader
    {
        const string NotLoaded = "The 001_ui apply code is not loaded yet, so moves and bends cannot be applied.";

        /// <summary>
        /// Reports the load state and the listener assembly's location, for callers that want to
        /// know whether plans can run.
        /// </summary>
        public static object Describe() => ListenerHost.Listener == null
            ? "not loaded: " + NotLoaded
            : "loaded: " + ListenerHost.Listener.Location + " (move: Run.Move.ExecuteFromCoordinates, bend: Run.ImplementMidenexSystemBending.SystemBend3)";

        public static string Run(Document document, string body)
        {
            // Checked before Move or Bend is reached, since both construct listener types.
            if (ListenerHost.Listener == null) return Json.Serialize(Error(NotLoaded));
            Dictionary<string, object> request = Json.ParseObject(body);
            // A body that does not parse to an object, or has no "action" key, leaves action null
            // and falls into the unknown-action reply.
            object action = request != null && request.TryGetValue("action", out object value) ? value : null;
            // The "as string" test means a non-string action, such as a number, is also answered
            // as unknown.
            return Json.Serialize(action as string == "move" ? Move(document, body)
                : action as string == "bend" ? Bend(document, body)
                : Error("Unknown action " + Json.Serialize(action) + ": a plan is \"move\" or \"bend\"."));
        }

        /// <summary>
        /// NoInlining keeps this method's references to listener types out of Run's compiled body,
        /// so they are resolved only after Run has found the listener loaded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static Dictionary<string, object> Move(Document document, string body)
        {
            global::Run.CoordinatesDto plan = JsonConvert.DeserializeObject<global::Run.CoordinatesDto>(body);
            if (plan?.Coordinates == null || plan.Coordinates.Count == 0)
                return Error("The move plan has no Coordinates.");
            // Only the reported list is filtered; the whole plan still goes to
            // ExecuteFromCoordinates. Example: keys A and B with only A in the model answer
            // elements [A].
            List<object> found = plan.Coordinates.Keys.Where(uid => document.GetElement(uid) != null).ToList<object>();
            if (found.Count == 0)
                return Error("None of the plan's elements is in the active model.");
            bool applied;
            using (TransactionGroup group = new TransactionGroup(document, "SOLVIVO AI move"))
            {
                group.Start();
                // Any result other than Succeeded rolls back the whole group, so a partly applied
                // move leaves nothing changed.
                applied = new global::Run.Move().ExecuteFromCoordinates(document, plan) == Result.Succeeded;
                if (applied) group.Assimilate();
                else group.RollBack();
            }
            return applied ? Applied("move", found)
                : Error("The move could not be applied; nothing was changed.");
        }

        // Read as ImplementMidenexSystemBending.LoadBendingSystemAutomatic reads it, but a bad
        // plan is answered, not shown in a dialog that would hold Revit's API thread
        [MethodImpl(MethodImplOptions.NoInlining)]
        static Dictionary<string, object> Bend(Document document, string body)
        {
            SaveSystemBendDict plan = JsonConvert.DeserializeObject<SaveSystemBendDict>(body,
                new JsonSerializerSettings { Culture = System.Globalization.CultureInfo.InvariantCulture });
            // RotateTransform needs at least four triples: rows 0 to 2 become BasisX, BasisY and
            // BasisZ and row 3 the Origin; further rows are ignored.
            if (plan?.BendingSystems == null || plan.BendingSystems.Count == 0 || plan.RotateTransform == null || plan.RotateTransform.Count < 4)
                return Error("The bend plan needs BendingSystems and a RotateTransform.");
            // These are static fields on the listener's Run.GlobalData, so they stay set after
            // this call until the next bend plan overwrites them.
            global::Run.GlobalData.Orientation = plan.Orientation;
            global::Run.GlobalData.RotateTransform = Transform.Identity;
            global::Run.GlobalData.RotateTransform.BasisX = new XYZ(plan.RotateTransform[0].Item1, plan.RotateTransform[0].Item2, plan.RotateTransform[0].Item3);
            global::Run.GlobalData.RotateTransform.BasisY = new XYZ(plan.RotateTransform[1].Item1, plan.RotateTransform[1].Item2, plan.RotateTransform[1].Item3);
            global::Run.GlobalData.RotateTransform.BasisZ = new XYZ(plan.RotateTransform[2].Item1, plan.RotateTransform[2].Item2, plan.RotateTransform[2].Item3);
            global::Run.GlobalData.RotateTransform.Origin = new XYZ(plan.RotateTransform[3].Item1, plan.RotateTransform[3].Item2, plan.RotateTransform[3].Item3);
            List<BendingSystem> systems = plan.BendingSystems.Select(system => new BendingSystem
            {
                Movement = system.Movement,
                axis = system.Axis,
                elements = system.Elements,
                cutPoints = system.CutPoints.Select(item => (item.Item1, item.Item2, item.Item3)).ToList(),
                clashesResolved = system.ClashesResolved,
            }).ToList();
            // The elements reported are the distinct unique ids in the third item of every cut
            // point. Example: cuts on A, A and B with B missing give [A].
            List<object> found = systems.SelectMany(system => system.cutPoints.Select(cut => cut.Item3))
                .Distinct().Where(uid => document.GetElement(uid) != null).ToList<object>();
            if (found.Count == 0)
                return Error("None of the plan's elements is in the active model.");
            using (TransactionGroup group = new TransactionGroup(document, "SOLVIVO AI bend"))
            {
                group.Start();
                // No result is read here, so the group is assimilated whenever SystemBend3 returns
                // without throwing.
                new global::Run.ImplementMidenexSystemBending().SystemBend3(systems, document);
                group.Assimilate();
            }
            return Applied("bend", found);
        }

        /// <summary>
        /// Success reply: the action name and the plan's elements found in the model.
        /// </summary>
        static Dictionary<string, object> Applied(string action, List<object> elements) => new Dictionary<string, object>
        {
            ["success"] = true,
            ["action"] = action,
            ["elements"] = elements,
        };

        /// <summary>
        /// Error reply: success false with a message, sent instead of a dialog.
        /// </summary>
        static Dictionary<string, object> Error(string message) => new Dictionary<string, object>
        {
            ["success"] = false,
            ["error"] = message,
        };
    }
}
