/*
 * Applies a bending solution to an open Revit document by cutting elements at solver cut points,
 * shifting elements along the solver axis, and joining the pieces of split elements. Solver points
 * and cuboids are in millimetres in a rotated frame. Revit works in feet, so values are divided or
 * multiplied by 304.8, and GlobalData.RotateTransform, read under GlobalData.Gate, maps between
 * the frames. A shared VerifyClashesSolve instance links each parent vid to its final children,
 * their Revit unique ids, cuboids and orientation, and is updated as pieces are created. Every
 * method logs a failure and rethrows it as a new Exception with a prefixed message.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Run;

namespace DataStructure;

public static class BendExecutors
{
    /// <summary>
    /// Tests only the coordinate along the orientation axis: both cut points must fall inside the
    /// cuboid's closed range [Min, Max] on that axis, and the other two axes are ignored. For
    /// example, with orientation "x", MinX 0 and MaxX 1000, points at X 200 and X 1000 give true,
    /// but X 200 and X 1200 give false. Orientation is matched without regard to case.
    /// </summary>
    private static bool CutPointLiesOnElement ( ValueTuple < Vector3 , Vector3, string> cutPoint , Cuboid cuboid , string orientation)
    {
        try
        {
            if (cuboid == null)
            {
                throw new Exception("Cuboid is null");
            }

            if (orientation == null)
            {
                throw new Exception("Orientation is null");
            }

            Vector3 p1 = cutPoint.Item1;
            Vector3 p2 = cutPoint.Item2;


            bool p1_lies_on_element = false;
            bool p2_lies_on_element = false;

            if (orientation.ToUpper() == "X")
            {
                if (p1.X >= cuboid.MinX && p1.X <= cuboid.MaxX)
                {
                    p1_lies_on_element = true;
                }

                if (p2.X >= cuboid.MinX && p2.X <= cuboid.MaxX)
                {
                    p2_lies_on_element = true;
                }

                return p1_lies_on_element && p2_lies_on_element;

            } else if (orientation.ToUpper() == "Y")
            {
                if (p1.Y >= cuboid.MinY && p1.Y <= cuboid.MaxY)
                {
                    p1_lies_on_element = true;
                }

                if (p2.Y >= cuboid.MinY && p2.Y <= cuboid.MaxY)
                {
                    p2_lies_on_element = true;
                }

                return p1_lies_on_element && p2_lies_on_element;
            }else if (orientation.ToUpper() == "Z")
            {
                if (p1.Z >= cuboid.MinZ && p1.Z <= cuboid.MaxZ)
                {
                    p1_lies_on_element = true;
                }

                if (p2.Z >= cuboid.MinZ && p2.Z <= cuboid.MaxZ)
                {
                    p2_lies_on_element = true;
                }

                return p1_lies_on_element && p2_lies_on_element;
            }else{
                // This throw is caught by the handler below, so the caller sees it wrapped with a
                // second prefixed message.
                throw new Exception("Invalid orientation");
            }


        } catch (Exception e)
        {
            InputOutput.Log("Error while checking if cut point lies on element: " + e.Message);
            throw new Exception("Error while checking if cut point lies on element: " + e.Message);
        }

    }

    /// <summary>
    /// Swaps the two points through ref so that p1 has the smaller coordinate along the orientation
    /// axis. Equal values are left as they are. MakeCutPoint depends on this order, because it cuts
    /// at p1 first and then cuts the returned second piece at p2.
    /// </summary>
    private static void ValidateCutPoint ( ref Vector3 p1 , ref Vector3 p2 , string orientation)
    {
        try
        {

            if (orientation == null)
            {
                throw new Exception("Orientation is null");
            }

            if (orientation.ToUpper() == "X")
            {
                if (p2.X < p1.X)
                {
                    Vector3 temp = p1;      // store original p1
                    p1 = p2;                // set p1 to p2
                    p2 = temp;              // set p2 to original p1
                }
            } else if (orientation.ToUpper() == "Y")
            {
                if (p2.Y < p1.Y)
                {
                    Vector3 temp = p1;
                    p1 = p2;
                    p2 = temp;
                }
            }else if (orientation.ToUpper() == "Z")
            {
                if (p2.Z < p1.Z)
                {
                    Vector3 temp = p1;
                    p1 = p2;
                    p2 = temp;
                }
            }else{
                throw new Exception("Invalid orientation: " + orientation);
            }
        } catch (Exception e)
        {
            InputOutput.Log("Error while validating cut point: " + e.Message);
            throw new Exception("Error while validating cut point: " + e.Message);
        }
    }


    /// <summary>
    /// For every parent whose final children are not exactly one element, connects neighbouring
    /// children in list order and registers each element produced by the connection as a new child
    /// of that parent.
    /// </summary>
    public static void JoiningElementStep(Document doc, VerifyClashesSolve debug)
    {
        try
        {
            // The entries are copied under the lock so that the slow Revit work below runs without
            // holding GlobalData.Gate. Only the keys are used afterwards.
            Dictionary<string,Dictionary<string,double>> coordinates = new Dictionary<string,Dictionary<string,double>>();
            lock (GlobalData.Gate)
            {
                foreach (var pair in GlobalData.Coordinates)
                    coordinates.Add(pair.Key, pair.Value);
            }

            foreach (var kvp in coordinates)
            {
                List<string> final_children = debug.GetFinalChildrenElements(kvp.Key);
                // A parent with zero children also passes this test, but its id list stays empty
                // and the join loop then runs no times.
                if (final_children.Count != 1)
                {
                    string orientation = debug.GetOrientation(kvp.Key);

                    List<string> revit_ids = new List<string>();
                    // If any child has no cuboid in this document, the whole parent is skipped, so
                    // no partial chain is ever joined.
                    bool flag = true;

                    foreach (string vid in final_children)
                    {
                        string revit_id = debug.GetRevitId(vid);
                        InputOutput.Log("vid: " + vid +" -> revit id: " + revit_id);
                        if (debug.GetRevitCuboid(revit_id, doc) == null)
                        {
                            flag = false;
                            break;
                        }
                        revit_ids.Add(revit_id);
                    }


                   

                    if(flag){
                        InputOutput.Log("Attempting to join subssytem");
                        // Joins pairs (i, i+1). For example, children A, B and C give the joins
                        // A–B and B–C. Children added during this loop are not in revit_ids, so
                        // they are not joined in this pass.
                        for (int i = 0; i < revit_ids.Count - 1; i++)
                        {
                            var el1 = revit_ids[i];
                            var el2 = revit_ids[i + 1];

                            InputOutput.Log("connecting elements: " + el1 + " and " + el2);
                            // The string overload of GetElement looks the element up by its unique
                            // id, which is the value stored as the child's Revit id.
                            var element1 = doc.GetElement(el1);
                            var element2 = doc.GetElement(el2);

                            //code for element joining
                            if (element1 != null && element2 != null)
                            {
                                var newElements = Move.ConnectElementsAuto(doc, element1, element2);
                                foreach (var newElement in newElements)
                                {
                                    // Each registration failure is logged and swallowed, so the
                                    // remaining new elements still get recorded.
                                    try
                                    {
                                        InputOutput.Log("New element: " + newElement.UniqueId + " of " + kvp.Key);
                                        debug.AddChildElement(kvp.Key, newElement.UniqueId.ToString());
                                    } catch (Exception e)
                                    {
                                        InputOutput.Log("Error while adding child element: " + e.Message);
                                    }
                                }
                            }

                        }



                    }


                }
            }
        } catch (Exception e)
        {
            InputOutput.Log("Error while joining element step: " + e.Message);
            throw new Exception("Error while joining element step: " + e.Message);
        }
    }



    /// <summary>
    /// Converts both points from mm to feet, applies the transform with OfVector, which uses only
    /// the rotation part and ignores translation, and converts the result back to mm. For example,
    /// 304.8 mm becomes 1 ft before rotation. The tuple is a value type, so only the returned copy
    /// holds the new points, and Item3 passes through unchanged.
    /// </summary>
    public static ValueTuple<Vector3,Vector3,string> RotateTransformCutPoint(ValueTuple<Vector3,Vector3,string> cutPoint, Transform InverseRotateTransform)
    {
        try
        {

            if (InverseRotateTransform == null)
            {
                throw new Exception("InverseRotateTransform is null");
            }

            Vector3 p1 = cutPoint.Item1;
            Vector3 p2 = cutPoint.Item2;

            //convert mm to feet 
			XYZ xyz1 = new XYZ(p1.X * (1/304.8), p1.Y * (1/304.8), p1.Z * (1/304.8)); 
			XYZ xyz2 = new XYZ(p2.X * (1/304.8) , p2.Y * (1/304.8), p2.Z * (1/304.8));


            var proposedPoint1 = InverseRotateTransform.OfVector(xyz1);
            var proposedPoint2 = InverseRotateTransform.OfVector(xyz2);

            // convert feet to mm
            cutPoint.Item1 = new Vector3(proposedPoint1.X * 304.8, proposedPoint1.Y * 304.8, proposedPoint1.Z * 304.8);
            cutPoint.Item2 = new Vector3(proposedPoint2.X * 304.8, proposedPoint2.Y * 304.8, proposedPoint2.Z * 304.8);

            
            return cutPoint;

        } catch (Exception e)
        {
            InputOutput.Log("Error while rotating transform cut point: " + e.Message);
            throw new Exception("Error while rotating transform cut point: " + e.Message);
        }



    }


    /// <summary>
    /// For each cut point whose parent belongs to this document, cuts every final child that the
    /// cut spans twice. The piece between the two cuts is deleted, and the two outer pieces replace
    /// the child in debug as cuboids measured in the rotated frame.
    /// </summary>
    public static void MakeCutPoint (Document doc , BendingSystem bendingSystem, VerifyClashesSolve debug)
    {
        try{

            if (doc == null)
            {
                throw new Exception("Document is null");
            }

            if (bendingSystem == null)
            {
                throw new Exception("BendingSystem is null");
            }

            if (debug == null)
            {
                throw new Exception("VerifyClashesSolve is null");
            }

            foreach (var cutPoint in bendingSystem.cutPoints)
            {
                // get individual cut points where cuboid crosses through cutpoint and split the element
                Transform InverseRotateTransform = null;
                lock (GlobalData.Gate)
                {
                    // If RotateTransform itself is null, the property access throws, and the
                    // handler at the end of the method wraps that error.
                    InverseRotateTransform = GlobalData.RotateTransform.Inverse;
                }
                if (InverseRotateTransform == null)
                {
                    throw new Exception("InverseRotateTransform is null");
                }

                string parent_vid = cutPoint.Item3;

                // Parents whose children cannot all be found in this document are skipped, not
                // treated as errors.
                if(!CheckCorrectFile(parent_vid, debug, doc))
                {
                    continue;
                }

                List<string> children_vids = debug.GetFinalChildrenElements(parent_vid);
                string orientation = debug.GetOrientation(parent_vid);   

                InputOutput.Log("VID: " + parent_vid + " and orientation: " + orientation);
                InputOutput.Log("Children vid elements: " + string.Join(", ", children_vids));
                InputOutput.Log($"Cut point: {cutPoint.Item1.X} {cutPoint.Item1.Y} {cutPoint.Item1.Z} {cutPoint.Item2.X} {cutPoint.Item2.Y} {cutPoint.Item2.Z}");

                foreach (var vid in children_vids)
                {
                    var revit_id = debug.GetRevitId(vid);
                    InputOutput.Log("Revit ID: " + revit_id);
                    var cuboid = debug.GetRevitCuboid(revit_id, doc);
                    // Children without a cuboid in this document are skipped. The rotated cut
                    // point is recomputed for each child, but its value does not depend on the
                    // child.
                    if (cuboid == null) continue;
                    var cp = RotateTransformCutPoint(cutPoint, InverseRotateTransform);

                    InputOutput.Log($"Cuboid: {cuboid.MinX} {cuboid.MinY} {cuboid.MinZ} {cuboid.MaxX} {cuboid.MaxY} {cuboid.MaxZ}");

                    if (CutPointLiesOnElement(cp, cuboid, orientation))
                    {

                        InputOutput.Log("Cut point lies on element " + cuboid.Id);
                        // Only the points that passed the range test are ordered and used for
                        // cutting.
                        Vector3 p1 = cp.Item1;
                        Vector3 p2 = cp.Item2;

                        // validation
                        ValidateCutPoint(ref p1, ref p2, orientation);

                        // The first cut at p1 gives ele1 and ele2. The points are turned back into
                        // feet for Revit, and the second cut is made on ele2.
                        var (ele1,ele2) = Move.CutElement(doc , doc.GetElement(revit_id) , new XYZ(p1.X/304.8 , p1.Y/304.8 , p1.Z/304.8) , orientation);
                        // A missing piece aborts the whole method through the outer handler, so
                        // later cut points are not processed.
                        if (ele1 == null || ele2 == null)
                        {
                            throw new Exception("Error while cutting element: " + ele1?.Id + " " + ele2?.Id);
                        } else {

                            var (ele3,ele4) = Move.CutElement(doc , ele2 , new XYZ(p2.X/304.8 , p2.Y/304.8 , p2.Z/304.8) , orientation);

                            if (ele3 == null || ele4 == null)
                            {
                                throw new Exception("Error while cutting element: " + ele3?.Id + " " + ele4?.Id);
                            } else {

                                // Deletes ele3, the piece between the two cuts, in its own
                                // transaction. A failed delete is rolled back and only logged, so
                                // the split below is still recorded.
                                using (Transaction t = new Transaction(doc))
                                {
                                    try
                                    {
                                        Move.SetupFailureHandling(t, doc);
                                        t.Start("Delete");
                                        var ans  = doc.Delete(ele3.Id);
                                        t.Commit();
                                    } catch (Exception e)
                                    {
                                        InputOutput.Log("Error while deleting element: " + e.Message);
                                        t.RollBack();
                                    }
                                }


                                var first_element_cuboid = new double[6];
                                var second_element_cuboid = new double[6];

                                lock (GlobalData.Gate)
                                {
                                    // Bounding boxes are taken in the rotated frame under the
                                    // lock. The six array values are passed to Cuboid in order:
                                    // mins for X, Y and Z, then maxes.
                                    first_element_cuboid = Command.GetBoundingBox2(ele1, GlobalData.RotateTransform);
                                    second_element_cuboid = Command.GetBoundingBox2(ele4, GlobalData.RotateTransform);
                                }
                                
                                Cuboid first = new Cuboid(first_element_cuboid[0], first_element_cuboid[1], first_element_cuboid[2], first_element_cuboid[3], first_element_cuboid[4], first_element_cuboid[5], ele1.UniqueId.ToString());
                                Cuboid second = new Cuboid(second_element_cuboid[0], second_element_cuboid[1], second_element_cuboid[2], second_element_cuboid[3], second_element_cuboid[4], second_element_cuboid[5], ele4.UniqueId.ToString());

                                // After the split is recorded, this child is done and the loop
                                // moves on to the next child.
                                debug.SplitElement(vid, first, second , orientation);
                                continue;
                            }
                        }

                        
                    }

                }
                

            }

        }catch (Exception e){
            InputOutput.Log("Error while making cut point: " + e.Message);
            throw new Exception("Error while making cut point: " + e.Message);
        }
    }


    /// <summary>
    /// Returns true only when debug knows the parent and every final child has a non-null Revit id
    /// and a cuboid found in this document. A parent with no children returns true. Callers use a
    /// false result to skip the parent.
    /// </summary>
    public static bool CheckCorrectFile (string virtualId, VerifyClashesSolve debug, Document doc)
    {
        try
        {

            if (debug == null)
            {
                throw new Exception("VerifyClashesSolve is null");
            }

            if (virtualId == null)
            {
                throw new Exception("Virtual ID is null");
            }

            if (!debug.DoesParentExist(virtualId))
            {
                InputOutput.Log(virtualId + " does not exist in the file " + doc.Title);
                return false;
            }

            List<string> childrenElements = debug.GetFinalChildrenElements(virtualId);

            foreach (string childElement in childrenElements)
            {
                string revit_id = debug.GetRevitId(childElement);
                if (revit_id == null)
                {
                    InputOutput.Log(childElement + " does not exist in the file " + doc.Title);
                    return false;

                }

                if (debug.GetRevitCuboid(revit_id, doc) == null)
                {
                    InputOutput.Log(childElement + " does not exist in the file " + doc.Title);
                    return false;
                }

            }

            return true;

        } catch (Exception e)
        {
            InputOutput.Log("Error while checking correct file: " + e.Message);
            throw new Exception("Error while checking correct file: " + e.Message);
        }
    }

    /// <summary>
    /// Rotate Cuboid in according to the rotate transform. Call it when PARENT - CHILD connection is there.
    /// 
    /// </summary>
    /// <param name="cuboid"></param>
    /// <param name="InverseRotateTransform"></param>
    /// <returns></returns>
    public static Cuboid RotateTransformCuboid(Cuboid cuboid, Transform InverseRotateTransform)
    {
        try{
            
            if (InverseRotateTransform == null)
            {
                throw new Exception("InverseRotateTransform is null");
            }

            if (cuboid == null)
            {
                throw new Exception("Cuboid is null");
            }
			// the original cuboid is in mm
			// so first convert mm into feet, feet are used by revit internally
			double min_x = (cuboid.MinX * (1 / 304.8));
			double max_x = (cuboid.MaxX * (1 / 304.8));
			double min_y = (cuboid.MinY * (1 / 304.8));
			double max_y = (cuboid.MaxY * (1 / 304.8));
			double min_z = (cuboid.MinZ * (1 / 304.8));
			double max_z = (cuboid.MaxZ * (1 / 304.8));


			// 8 combination of min and max
			List<XYZ> corners = new List<XYZ>
			{
				new XYZ(min_x, min_y, min_z),
				new XYZ(min_x, min_y, max_z),
				new XYZ(min_x, max_y, min_z),
				new XYZ(min_x, max_y, max_z),
				new XYZ(max_x, min_y, min_z),
				new XYZ(max_x, min_y, max_z),
				new XYZ(max_x, max_y, min_z),
				new XYZ(max_x, max_y, max_z)
			};


			// Starting at the infinities lets the first transformed corner set all six bounds.
			var minX_axis_final = double.PositiveInfinity;
			var minY_axis_final = double.PositiveInfinity;
			var minZ_axis_final = double.PositiveInfinity;

			var maxX_axis_final = double.NegativeInfinity;
			var maxY_axis_final = double.NegativeInfinity;
			var maxZ_axis_final = double.NegativeInfinity;
			foreach (var corner in corners)
			{
				// rotate the corners inversly to get the original coordinates
				var proposedPoint = InverseRotateTransform.OfPoint(corner);

			    if (proposedPoint.X < minX_axis_final)
			        minX_axis_final = proposedPoint.X;
			    if (proposedPoint.Y < minY_axis_final)
                    minY_axis_final = proposedPoint.Y;
                if (proposedPoint.Z < minZ_axis_final)
                    minZ_axis_final = proposedPoint.Z;
                if (proposedPoint.X > maxX_axis_final)
                    maxX_axis_final = proposedPoint.X;
                if (proposedPoint.Y > maxY_axis_final)
                    maxY_axis_final = proposedPoint.Y;
                if (proposedPoint.Z > maxZ_axis_final)
                    maxZ_axis_final = proposedPoint.Z;
			}

            // The result keeps the source cuboid's Id and is converted back from feet to mm.
            return new Cuboid(minX_axis_final * 304.8, minY_axis_final * 304.8, minZ_axis_final * 304.8, maxX_axis_final * 304.8, maxY_axis_final * 304.8, maxZ_axis_final * 304.8, cuboid.Id);



        } catch (Exception e)
        {
            InputOutput.Log("Error while rotating transform cuboid: " + e.Message);
            throw new Exception("Error while rotating transform cuboid: " + e.Message);
        }

    }





    /// <summary>
    /// Moves each element along the solver axis by the bending movement. A failed move is queued again
    /// with one iteration less; once no iterations are left the element is moved forcefully.
    /// </summary>
    /// <param name="doc">Revit Document</param>
    /// <param name="bendingSystem">Instance of BendingSystem</param>
    /// <param name="debug">verifyclashessolve to obtain the revit id, orientation and cuboid</param>
    /// <param name="iterations">Iterations till we will not force fully move.</param>
    public static void MovingElementStep(Document doc, BendingSystem bendingSystem, VerifyClashesSolve debug, int iterations = 5)
    {
        try
        {

            if (doc == null)
            {
                throw new Exception("Document is null");
            }

            if (bendingSystem == null)
            {
                throw new Exception("BendingSystem is null");
            }

            if (debug == null)
            {
                throw new Exception("VerifyClashesSolve is null");
            }

            // Each queue item holds the vid, its solver cuboid, and the number of ordinary
            // attempts still allowed for it.
            Queue<(string,Cuboid,int)> queue = new Queue<(string, Cuboid,int)>();

            foreach (var kvp in bendingSystem.elements)
            {

                if (!kvp.Key.Contains("_7"))    // if the element is a lift element then don't move it, it should maintain its position
                {
                    // Elements that cannot be resolved in this document are skipped and never
                    // queued.
                    if (!CheckCorrectFile(kvp.Key, debug, doc))
                    {
                        continue;
                    }

                    queue.Enqueue((kvp.Key, kvp.Value, iterations));
                }
            }


            // A failed move puts the element back at the end of the queue with one attempt fewer.
            // At zero the move is made forcefully and its result is ignored. With the default of
            // 5, an element is tried at most six times: at 5, 4, 3, 2 and 1, then forcefully at 0.
            while (queue.Count > 0)
            {
                var element = queue.Dequeue();
                string vId = element.Item1;
                Cuboid cub = element.Item2;
                int iterations_ = element.Item3;

                InputOutput.Log("Element to move: " + vId);

                // get orientation of the element
                string orientation = debug.GetOrientation(vId);
                string revit_id = debug.GetRevitId(vId);
                
                // Only the Id of this cuboid is kept; its bounds are recomputed below from the
                // element's current bounding box.
                Cuboid ele_cuboid = debug.GetRevitCuboid(revit_id, doc);

                if (cub == null)
                {
                    throw new Exception("Backend cuboid is null");
                }

				// movement and axis provided by the solver 

				InputOutput.Log("0");
				var movement = bendingSystem.Movement;
                var axis = bendingSystem.axis;

				// move cuboid to that position
				// only for axis purpose not orientation needs to be changed
				var backEndCuboid = new Cuboid(cub);
                InputOutput.Log("-1");
                // Axis names must be exactly upper-case "X", "Y" or "Z". The orientation
                // comparisons below are also case-sensitive, unlike the ToUpper checks in the cut
                // helpers.
                if (axis == "X")
                {
                    backEndCuboid.MinX += movement;
                    backEndCuboid.MaxX += movement;
                } else if (axis == "Y")
                {
                    backEndCuboid.MinY += movement;
                    backEndCuboid.MaxY += movement;
                } else if (axis == "Z")
                {
                    backEndCuboid.MinZ += movement;
                    backEndCuboid.MaxZ += movement;
                } else {
                    throw new Exception("Invalid axis: " + axis);
                }

                Transform InverseRotateTransform = null;
                lock (GlobalData.Gate)
                {
                    InverseRotateTransform = GlobalData.RotateTransform.Inverse;
                }

                // need to update the element cuboid as per the new rotation
                lock (GlobalData.Gate)
                {
                    // The current position is re-read on every attempt, so a retry measures from
                    // wherever the element now is.
                    var bb = Command.GetBoundingBox2(doc.GetElement(revit_id), GlobalData.RotateTransform);
                    // update the element cuboid
                    ele_cuboid = new Cuboid(bb[0], bb[1], bb[2], bb[3], bb[4], bb[5], ele_cuboid.Id);

                }


				// Revit uses feet measurement unit by default
				InputOutput.Log("2");
				// The delta is the gap between the target min and the current min, set to zero
				// along the orientation axis. The next step keeps only the axis component, so the
				// move is zero when axis equals orientation.
				double delta_x = (orientation == "X") ? 0 : backEndCuboid.MinX - ele_cuboid.MinX;
				double delta_y = (orientation == "Y") ? 0 : backEndCuboid.MinY - ele_cuboid.MinY;
				double delta_z = (orientation == "Z") ? 0 : backEndCuboid.MinZ - ele_cuboid.MinZ;

				// only for axis
				delta_x = (axis == "X") ? delta_x : 0;
				delta_y = (axis == "Y") ? delta_y : 0;
				delta_z = (axis == "Z") ? delta_z : 0;

				// For example, with axis "Y", orientation "X", a target MinY of 1200 and a current
				// MinY of 1000, delta_y is 200 mm. That is about 0.656 ft, which is rotated back
				// into Revit's frame and passed to MoveElement as mm.
				XYZ point = new XYZ(delta_x * (1/304.8), delta_y * (1/304.8), delta_z * (1/304.8));
                point = InverseRotateTransform.OfVector(point);

                InputOutput.Log("3");
				// The flag is cleared before every move and set only for the forced one. It stays
				// as set by the last move after the loop ends.
				FailureTrackingPreprocessor.ForeFulBendingAction = false;
                if (iterations_ == 0)
                {
                    FailureTrackingPreprocessor.ForeFulBendingAction = true;
                    InputOutput.Log ("Forcefully moving element: " + revit_id);
                    Move.MoveElement(doc, doc.GetElement(revit_id).Id, point.X * 304.8 , point.Y * 304.8 , point.Z * 304.8);

                } else {
                    InputOutput.Log ("trying to Moving element: " + revit_id);
                    // MoveElement reports failure by returning false. That triggers a requeue with
                    // the attempt count lowered by one.
                    if(!Move.MoveElement(doc, doc.GetElement(revit_id).Id, point.X * 304.8, point.Y * 304.8 , point.Z*304.8 ))
                    {
                        InputOutput.Log("Failed to move element: " + revit_id);
                        queue.Enqueue((vId, cub, iterations_ - 1));
                    }
                }

            }

        } catch (Exception e)
        {
            InputOutput.Log("Error while moving element step: " + e.Message);
            throw new Exception("Error while moving element step: " + e.Message);
        }
    }





}
