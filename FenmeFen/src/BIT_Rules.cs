/*
 * Turns each rule setup's primitives into paint-area pixels. The points go into the camera
 * object's pooled Field, Line and Route shapes, and those shapes are gathered into one list for
 * the caller. A line or route whose direction is not "0" also gets arrow paths from DrawArrows,
 * which puts one arrow at each segment midpoint and rotates it by the angle from Angle. A route
 * also gets an outline polygon from FindNodes, which offsets every node sideways by its own
 * distance, using AngleB and RotateTransform. The pooled shapes are overwritten on every call,
 * while the arrows and outlines are new objects each time.
 */
using ipp_dotnet__vcd_decoder;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Collections;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FenmeFen.Background
{
    /// <summary>
    /// Turns rule setups into WPF shapes in paint-area pixels: fields, lines and routes, plus
    /// direction arrows and route width outlines.
    /// </summary>
    class BIT_Rules
    {
        /// <summary>
        /// Angle multiplies by this to give degrees. FindNodes also multiplies AngleB results by
        /// it, so it can compare radian angles with 90 degrees.
        /// </summary>
        private const double Rad2Deg = 57.29577951308232; // Rad2Deg = 180 / PI
        private const double Deg2Rad = 0.017453292519943295; // Deg2Rad = PI / 180 
        /// <summary>
        /// Every stroke brush copies only R, G and B from this color through Color.FromRgb, so the
        /// alpha is always 255 and strokes are fully opaque.
        /// </summary>
        System.Drawing.Color _colorObjectTrace = System.Drawing.Color.AliceBlue;

        /// <summary>
        /// The paint size is read once, so the points fit the viewer size at the time of the call
        /// until it is called again. Pool slots past MAX_CONCURRENT_OBJECTS throw from the
        /// Points.Clear calls, which sit outside the try, so that exception leaves ReadConfig.
        /// </summary>
        private List<System.Windows.FrameworkElement> ReadConfig(IDictionary<byte, VCDRuleSetup> vcdRuleSetup, VideoOS.Platform.Client.ImageViewerAddOn imageViewerAddOn, BIT_CameraObj camerObject)
        {
            // iKV is the base slot in the camera's shape pools; each rule's primitives take slots
            // iKV + i.
            int iKV = 0;        // Setup-Counter

            // For each primitive the order is the pooled shape, then its arrows, then for a route
            // its outline. The list returns the pooled instances themselves, not copies.
            List<System.Windows.FrameworkElement> Primitives = new List<System.Windows.FrameworkElement>();

            // X is scaled by width and Y by height, but FindNodes scales every route distance by
            // height alone, whatever the segment's direction.
            int ImgWidth = imageViewerAddOn.PaintSize.Width;
            int ImgHeight = imageViewerAddOn.PaintSize.Height;

            // The dictionary's enumeration order decides which rule gets which pool slots.
            foreach (KeyValuePair<byte, VCDRuleSetup> kVPSetup in vcdRuleSetup)
            {
                VCDRuleSetup VCDrule = kVPSetup.Value;
                // A setup with no primitives adds nothing and leaves iKV unchanged.
                if (VCDrule.getPrmitive().Count > 0)
                {
                    // The loop bound comes from getPrmitive(), but every read in the body goes
                    // through m_primitves[i].
                    for (int i = 0; i < VCDrule.getPrmitive().Count; i++)
                    {
                        //Cleaar primitive listst
                        camerObject._primitive_Field[iKV + i].Points.Clear();
                        // All three pools are cleared at this slot whatever the primitive's kind,
                        // so the two kinds it does not use stay empty there even if an earlier
                        // call filled them.
                        camerObject._primitive_Line[iKV + i].Points.Clear();
                        camerObject._primitive_Route[iKV + i].Points.Clear();

                        // Each pair holds a normalized X in Key and a normalized Y in Value.
                        foreach (var pair in VCDrule.m_primitves[i].getPoints())
                        {
                            // Names are matched by substring in the order Field, Line, Route. A
                            // name holding both "Field" and "Line" is drawn as a Field, and a name
                            // holding none of the three adds no points and no shape.
                            if (VCDrule.m_primitves[i].m_primitiveName.Contains("Field"))
                            {
                                // Coordinates are normalized, clamped to 0..1, then scaled; for
                                // example 0.5 on a 640-wide paint gives x = 320.
                                camerObject._primitive_Field[iKV + i].Points.Add(new System.Windows.Point(Convert.ToInt32(Math.Min(Math.Max(pair.Key, 0.0D), 1.0D) * ImgWidth), Convert.ToInt32(Math.Min(Math.Max(pair.Value, 0.0D), 1.0D) * ImgHeight)));
                            }
                            else
                            if (VCDrule.m_primitves[i].m_primitiveName.Contains("Line"))
                            {
                                // Out-of-range inputs are clamped, not dropped: a Y of 1.2 becomes
                                // 1.0, which is the bottom edge at ImgHeight. Convert.ToInt32
                                // rounds halves to even, so 0.25 on a 10-pixel width gives 2, not
                                // 3.
                                camerObject._primitive_Line[iKV + i].Points.Add(new System.Windows.Point(Convert.ToInt32(Math.Min(Math.Max(pair.Key, 0.0D), 1.0D) * ImgWidth), Convert.ToInt32(Math.Min(Math.Max(pair.Value, 0.0D), 1.0D) * ImgHeight)));
                            }
                            else
                            if (VCDrule.m_primitves[i].m_primitiveName.Contains("Route"))
                            {
                                // Routes are scaled the same way. FindNodes and DrawArrows then
                                // work on these pixel points, not on the normalized ones.
                                camerObject._primitive_Route[iKV + i].Points.Add(new System.Windows.Point(Convert.ToInt32(Math.Min(Math.Max(pair.Key, 0.0D), 1.0D) * ImgWidth), Convert.ToInt32(Math.Min(Math.Max(pair.Value, 0.0D), 1.0D) * ImgHeight)));
                            }
                        }
                        // An exception from one primitive only skips that primitive; the loop goes
                        // on with the next one.
                        try
                        {
                            // ####  Field  ####
                            if (VCDrule.m_primitves[i].m_primitiveName.Contains("Field"))
                            {
                                camerObject._primitive_Field[iKV + i].Stroke = new SolidColorBrush { Color = System.Windows.Media.Color.FromRgb(_colorObjectTrace.R, _colorObjectTrace.G, _colorObjectTrace.B) };
                                // A WPF element can sit in only one panel at a time, so this
                                // pooled shape must be removed from an earlier panel before it is
                                // added to another.
                                Primitives.Add(camerObject._primitive_Field[iKV + i]);
                            }
                            else

                            // ####  Line  ####
                            if (VCDrule.m_primitves[i].m_primitiveName.Contains("Line"))
                            {
                                camerObject._primitive_Line[iKV + i].Stroke = new SolidColorBrush { Color = System.Windows.Media.Color.FromRgb(_colorObjectTrace.R, _colorObjectTrace.G, _colorObjectTrace.B) };
                                Primitives.Add(camerObject._primitive_Line[iKV + i]);
                                // Direction "0" means no arrows are drawn; "1" and "2" choose the
                                // rotation in DrawArrows.
                                if (VCDrule.m_primitves[i].m_primitiveDirection.ToString() != "0")
                                {
                                    // The polyline already holds its pixel points here, so the
                                    // arrows are placed in paint coordinates. The "Line" argument
                                    // makes DrawArrows choose the line geometry and offsets.
                                    List<System.Windows.Shapes.Path> Arrows = DrawArrows(imageViewerAddOn, camerObject._primitive_Line[iKV + i], VCDrule.m_primitves[i].m_primitiveDirection.ToString(), "Line");
                                    // The list is empty when the line has fewer than two points or
                                    // when the direction is neither "1" nor "2".
                                    if (Arrows.Count > 0)
                                    {
                                        Primitives.AddRange(Arrows);
                                    }
                                }
                            }
                            else

                            // ####  Route  ####
                            if (VCDrule.m_primitves[i].m_primitiveName.Contains("Route"))
                            {
                                camerObject._primitive_Route[iKV + i].Stroke = new SolidColorBrush { Color = System.Windows.Media.Color.FromRgb(_colorObjectTrace.R, _colorObjectTrace.G, _colorObjectTrace.B) };
                                Primitives.Add(camerObject._primitive_Route[iKV + i]);
                                if (VCDrule.m_primitves[i].m_primitiveDirection.ToString() != "0")
                                {
                                    // "Route" selects the route geometry, whose base rotations are
                                    // swapped compared with a line.
                                    List<System.Windows.Shapes.Path> Arrows = DrawArrows(imageViewerAddOn, camerObject._primitive_Route[iKV + i], VCDrule.m_primitves[i].m_primitiveDirection.ToString(), "Route");
                                    if (Arrows.Count > 0)
                                    {
                                        Primitives.AddRange(Arrows);
                                    }
                                }
                                // The route's outline polygon is built from per-node distances and
                                // added as its own element.
                                Polygon routeOutline = FindNodes(imageViewerAddOn, camerObject._primitive_Route[iKV + i], VCDrule.m_primitves[i].m_primitiveDistance, "Route", ImgWidth, ImgHeight);
                                // If FindNodes throws, the route and its arrows are already in the
                                // list. Only the outline and the iKV step at the end of the try
                                // are skipped.
                                routeOutline.Stroke = new SolidColorBrush { Color = System.Windows.Media.Color.FromRgb(_colorObjectTrace.R, _colorObjectTrace.G, _colorObjectTrace.B) };
                                Primitives.Add(routeOutline);
                            }
                            // Together these two steps move iKV forward by i + 1 after each
                            // primitive, so slots grow faster than one per primitive.
                            ++iKV;
                            // Worked example for a setup with three primitives, starting at iKV 0:
                            // the primitives use slots 0, 2 and 5, and iKV ends at 6.
                            iKV += i;
                        }
                        catch (Exception)
                        {

                        }

                    }

                }
            }

            // Returns an empty list when no setup has primitives.
            return Primitives;
        }

        /// <summary>
        /// The Y difference is start minus end because screen Y grows downward; the result is a
        /// standard math angle in degrees, for example (0,10) to (10,0) gives 45.
        /// </summary>
        private double Angle(System.Windows.Point start, System.Windows.Point end)
        {
            // The result lies in (-180, 180]. For example, (10,0) to (0,0) gives 180, and a move
            // straight up on screen gives 90.
            return Math.Atan2(start.Y - end.Y, end.X - start.X) * Rad2Deg;
        }

        /// <summary>
        /// Same as Angle, but in radians for Math.Sin and Math.Cos.
        /// </summary>
        private double AngleB(System.Windows.Point start, System.Windows.Point end)
        {
            // The result lies in (-π, π]. FindNodes multiplies it by Rad2Deg before its 90 degree
            // tests.
            return Math.Atan2(start.Y - end.Y, end.X - start.X);
        }


        /// <summary>
        /// Places one arrow at the midpoint of each segment, rotated to the segment angle plus a
        /// base offset that depends on the rule and the direction.
        /// </summary>
        private List<System.Windows.Shapes.Path> DrawArrows(VideoOS.Platform.Client.ImageViewerAddOn imageViewerAddOn, System.Windows.Shapes.Polyline points, string dir, string rule)
        {
            // An n-point polyline yields at most n - 1 arrows. With fewer than two points the loop
            // never runs, so an empty list comes back, even for a rule name that would otherwise
            // return null.
            List<System.Windows.Shapes.Path> ptPoints = new List<System.Windows.Shapes.Path>();
            for (int i = 0; i < points.Points.Count - 1; i++)
            {
                // Every segment gets its own Path, so each arrow keeps its own Canvas position and
                // rotation.
                System.Windows.Shapes.Path Arrow = new System.Windows.Shapes.Path();

                double Y = 0;
                double X = 0;
                Arrow.Fill = System.Windows.Media.Brushes.Red;
                Arrow.Stroke = System.Windows.Media.Brushes.Black;
                Arrow.StrokeThickness = 0.75;

                // The base rotation in degrees. It is set on every path that reaches the rotation,
                // because an unknown rule returns before that point.
                int iKorrektur;
                double iAngle = 0;
                // The route and line arrow geometries point in different natural directions, so
                // their offsets for each direction are swapped.
                if (rule == "Route")
                {
                    // Geometry.Parse reads the WPF path mini-language, in which F1 selects the
                    // Nonzero fill rule. The geometry is parsed again for every segment.
                    Arrow.Data = System.Windows.Media.Geometry.Parse("F1M10.7631132666884,-0.588585434812266L-9.95166538568506,-14.8746396778284C-10.1709563183154,-15.0253575500923 -10.4552487977514,-15.0410722097596 -10.6895400873368,-14.9189264459818 -10.9245456796345,-14.7953520767797 -11.0716920383375,-14.5524891546484 -11.0716920383375,-14.2867685457283L-11.0716920383375,14.285339940304C-11.0716920383375,14.5510605492241 -10.9245456796345,14.7946377740675 -10.6895400873368,14.9182121432696 -10.5852518913628,14.9724991493931 -10.4709634574187,14.9996426524548 -10.3573893261867,14.9996426524548 -10.2152430864687,14.9996426524548 -10.0738111494629,14.9567844897258 -9.95166538568506,14.8732110724041L10.7631132666884,0.587156829387967C10.9566893016812,0.453582222215765 11.0716920383375,0.234291289585467 11.0716920383375,-0.000714302712149006 11.0716920383375,-0.235719895009765 10.9559749989691,-0.455010827640065 10.7631132666884,-0.588585434812266z");
                    // For a route, dir "2" starts from 360 and every other dir starts from 180.
                    if (dir == "2")
                    {
                        iKorrektur = 360;
                    }
                    else
                    {
                        iKorrektur = 180;
                    }
                }
                else
                {
                    // Rule names are compared exactly, unlike the substring matches in ReadConfig.
                    if (rule == "Line")
                    {
                        Arrow.Data = System.Windows.Media.Geometry.Parse("F1M24.772119140625,20.7326171875L24.771630859375,20.7326171875C23.10791015625,17.318701171875 20.319091796875,12.477587890625 17.857861328125,8.207177734375 16.568994140625,5.96923828125 15.35185546875,3.856396484375 14.471923828125,2.251171875 14.056884765625,1.493310546875 13.319384765625,1.041650390625 12.499462890625,1.041650390625 11.679541015625,1.041650390625 10.942041015625,1.493310546875 10.527001953125,2.251171875 9.647607421875,3.856396484375 8.4314453125,5.9671875 7.143603515625,8.203125 4.681884765625,12.4755859375 1.892578125,17.317724609375 0.227880859375,20.7326171875 0.076806640625,21.043896484375 0,21.3724609375 0,21.7091796875 0,22.94921875 1.00146484375,23.958349609375 2.232861328125,23.958349609375L12.5,23.956298828125 22.767138671875,23.958349609375C23.99853515625,23.958349609375 25,22.94921875 25,21.7091796875 25,21.3724609375 24.923193359375,21.043896484375 24.772119140625,20.7326171875z");

                        // For a line, dir "2" starts from 180 and every other dir starts from 360,
                        // the reverse of a route.
                        if (dir == "2")
                        {
                            iKorrektur = 180;
                        }
                        else
                        {
                            iKorrektur = 360;
                        }
                    }
                    else
                    {
                        // Any other rule name returns null, not an empty list.
                        return null;
                    }

                }

                // Pos ermitteln
                if (points.Points.Count > 1)
                {
                    // These are sums of two points; halving them at SetTop and SetLeft gives the
                    // segment midpoint.
                    Y = (points.Points[i].Y + points.Points[i + 1].Y);
                    X = (points.Points[i].X + points.Points[i + 1].X);
                    // SetTop and SetLeft work only when the arrow's parent is a Canvas. They put
                    // the path's local origin on the segment midpoint, for example (100,50) for
                    // the segment from (0,0) to (200,100).
                    System.Windows.Controls.Canvas.SetTop(Arrow, Y / 2);
                    System.Windows.Controls.Canvas.SetLeft(Arrow, X / 2);
                    if (points.Points.Count > 1)
                    {
                        //find the slope 
                        iAngle = Angle(points.Points[i + 1], points.Points[i]);
                    }

                }

                // Rotation
                if (dir == "2")
                {
                    // WPF rotates clockwise while Angle is counterclockwise, so the angle is
                    // subtracted; for example a line with dir "1" and a 45 degree segment gives
                    // 360 - 45 = 315.
                    RotateTransform rotateTransform1 = new RotateTransform(iKorrektur - iAngle);
                    // RenderTransform turns the path around its local origin, which sits on the
                    // midpoint, so the arrow turns in place there.
                    Arrow.RenderTransform = rotateTransform1;
                    // An arrow is added only in this branch and in the dir "1" branch.
                    ptPoints.Add(Arrow);
                }
                else
                {
                    // Any dir other than "1" or "2" makes no arrow for that segment.
                    if (dir == "1")
                    {
                        RotateTransform rotateTransform1 = new RotateTransform(iKorrektur - iAngle);
                        Arrow.RenderTransform = rotateTransform1;
                        ptPoints.Add(Arrow);
                    }
                }


            }
            return ptPoints;
        }

        /// <summary>
        /// Builds a closed outline around a route: the first loop walks the nodes forward, offset
        /// to one side, and the second walks back on the other side, so the polygon wraps the path.
        /// </summary>
        private Polygon FindNodes(VideoOS.Platform.Client.ImageViewerAddOn imageViewerAddOn, System.Windows.Shapes.Polyline points, List<string>m_primitiveDistance, string rule, int width, int height)
        {
            // The polygon gets exactly one vertex per node on the way forward and one per node on
            // the way back, so n nodes give 2n vertices. For example, 3 nodes give 6. A route with
            // fewer than two points returns an empty polygon.
            Polygon pts = new Polygon();

            // Holds the angle of the current segment. It is used for the plain perpendicular
            // offsets at the first node and at the two ends of the last segment.
            double dSlope_a = 0.0;

            // === Links 
            for (int i = 0; i < points.Points.Count - 1; i++)
            {
                if (points.Points.Count > 1)
                {
                    // The arguments run from node i + 1 back to node i. For a segment from (0,100)
                    // to (100,100) this gives π, so sin is 0 and cos is -1, and a distance of 20
                    // puts the offset point at (0,80).
                    dSlope_a = AngleB(points.Points[i + 1], points.Points[i]);
                }
                else
                {
                    return pts;
                }

                // Distances are fractions of the paint height, one per node; the list must have at
                // least as many entries as there are points, or the index throws.
                double iDistanceA = Convert.ToDouble(m_primitiveDistance[i]) * height;
                double iDistanceB = Convert.ToDouble(m_primitiveDistance[i + 1]) * height;

                // Only the last segment adds two points: node i's offset and then the final node's
                // offset. Every other segment adds one.
                if ((i + 1) == points.Points.Count - 1)                  // Ende Line
                {
                    // With more than two points there is a previous segment, so index i - 1 is
                    // valid here.
                    if (points.Points.Count > 2)
                    {
                        //  === Winkel zwischen Action und Node ===
                        double line_a = AngleB(points.Points[i - 1], points.Points[i]);
                        // line_a runs from node i - 1 to node i and line_b from node i to node i +
                        // 1, the opposite argument order from dSlope_a.
                        double line_b = AngleB(points.Points[i], points.Points[i + 1]);

                        double iFN = 1.0;
                        // When exactly one of the two segment angles exceeds 90 degrees, iFN is
                        // their difference in radians; otherwise it is 1. Example: line_a 0 and
                        // line_b 2.0 rad (about 115 degrees) give iFN 2.0, which doubles the X
                        // offset.
                        if (line_b * Rad2Deg > 90.0 && line_a * Rad2Deg < 90.0)
                        {
                            iFN = line_b - line_a;
                        } else 
                            if (line_a * Rad2Deg > 90.0 && line_b * Rad2Deg < 90.0)
                        {
                            iFN = line_a - line_b;
                        }
                        else
                        {
                            iFN = 1.0;
                        }

                        // Both branches rotate around the paint center. width / 2 is integer
                        // division, so a 641-pixel width puts the center at X 320.
                        if (line_b * Rad2Deg > 90.0)
                        {
                            // The RotateTransform angle is in degrees, while line_a and line_b are
                            // radians, so the rotation here is small.
                            RotateTransform rotateTransform1 = new RotateTransform(line_b - line_a, width / 2, height / 2);
                            // Only X is shifted here, by distance times iFN, before the rotation.
                            System.Windows.Point P1 = rotateTransform1.Transform(new System.Windows.Point(points.Points[i].X - iDistanceA * iFN, points.Points[i].Y));
                            pts.Points.Add(P1);
                        }
                        else
                        {
                            RotateTransform rotateTransform1 = new RotateTransform(-line_b - line_a, width / 2, height / 2);
                            // Shifts the node diagonally up and to the left: node (200,150) with
                            // distance 20 becomes (180,130) before the rotation.
                            System.Windows.Point P1 = rotateTransform1.Transform(new System.Windows.Point(points.Points[i].X - (iDistanceA), points.Points[i].Y - (iDistanceA)));
                            pts.Points.Add(P1);
                        }

                    }
                    else
                    {                                                    // 1, Oberer Punkt
                        // Perpendicular offset: sin and cos of the segment angle move the point by
                        // distance times the unit normal, for example a horizontal segment with
                        // distance 20 moves y by +20.
                        pts.Points.Add(new System.Windows.Point(Convert.ToInt32(points.Points[i].X + (iDistanceA) * Math.Sin(dSlope_a)), Convert.ToInt32(points.Points[i].Y + (iDistanceA) * Math.Cos(dSlope_a))));
                    }
                    // 2, Unterer Punkt bei letztem Match 
                    pts.Points.Add(new System.Windows.Point(Convert.ToInt32(points.Points[i + 1].X + (iDistanceB) * Math.Sin(dSlope_a)), Convert.ToInt32(points.Points[i + 1].Y + (iDistanceB) * Math.Cos(dSlope_a))));

                }
                else
                {   
                    // The first node has no previous segment, so it takes the plain perpendicular
                    // offset in the else branch. Every later node takes the angle-based offset.
                    if (i > 0)
                    {
                        //  === Winkel zwischen Action und Node ===
                        double line_a = AngleB(points.Points[i - 1], points.Points[i]);
                        double line_b = AngleB(points.Points[i], points.Points[i + 1]);

                        // iFN follows the same rules as in the last-segment branch.
                        double iFN = 1.0;
                        if (line_b * Rad2Deg > 90.0 && line_a * Rad2Deg < 90.0)
                        {
                            iFN = line_b - line_a;
                        }
                        else
                        if (line_a * Rad2Deg > 90.0 && line_b * Rad2Deg < 90.0)
                        {
                            iFN = line_a - line_b;
                        }
                        else
                        {
                            iFN = 1.0;
                        }

                        if (line_b * Rad2Deg > 90.0)
                        {        // 1 Oberer Punkt
                            RotateTransform rotateTransform1 = new RotateTransform(line_b - line_a, width / 2, height / 2);
                            System.Windows.Point P1 = rotateTransform1.Transform(new System.Windows.Point(points.Points[i].X - (iFN * iDistanceA), points.Points[i].Y));
                            pts.Points.Add(P1);
                        }
                        else
                        {                                 // 1 Oberer Punkt
                            // This branch is taken when line_b is at most 90 degrees, which
                            // includes every negative angle, that is every segment running
                            // downward on screen.
                            RotateTransform rotateTransform1 = new RotateTransform(-line_b - line_a, width / 2, height / 2);
                            System.Windows.Point P1 = rotateTransform1.Transform(new System.Windows.Point(points.Points[i].X - (iDistanceA), points.Points[i].Y - (iDistanceA)));
                            pts.Points.Add(P1);
                        }
                    }
                    else
                    {                                                    // 1, Oberer Punkt
                        // This is the polygon's first vertex. It is placed with the same
                        // perpendicular offset that the last segment uses.
                        pts.Points.Add(new System.Windows.Point(Convert.ToInt32(points.Points[i].X + (iDistanceA) * Math.Sin(dSlope_a)), Convert.ToInt32(points.Points[i].Y + (iDistanceA) * Math.Cos(dSlope_a))));
                    }
                }
            }


            // === Rechts ===
            for (int i = points.Points.Count - 1; i > 0; i--)
            {
                // dSlope_c equals the angle the forward loop used for the same segment.
                // Subtracting the offset below puts these points on the other side: the (0,100) to
                // (100,100) segment with distance 20 gets y 120 here, against 80 on the way
                // forward.
                double dSlope_c = 0;
                double dSlope_d = 0;
                double dSlope_e = 0;
                if (points.Points.Count > 1)
                {
                    if (points.Points.Count > 1)
                    {
                        dSlope_c = AngleB(points.Points[i], points.Points[i - 1]);
                    }
                }
                // iDistanceA belongs to node i and iDistanceB to node i - 1. This loop reads the
                // distances down to index 0.
                double iDistanceA = Convert.ToDouble(m_primitiveDistance[i]) * height;
                double iDistanceB = Convert.ToDouble(m_primitiveDistance[i - 1]) * height;

                // As on the way forward, the last node adds two points: its own offset, then one
                // at node i - 1.
                if (i == points.Points.Count - 1)                  // Ende Line
                {                                                  // 1 Oberer Punkt
                    // The last node is offset by its own distance, and the next point by the
                    // previous node's distance.
                    pts.Points.Add(new System.Windows.Point(Convert.ToInt32(points.Points[i].X - (iDistanceA) * Math.Sin(dSlope_c)), Convert.ToInt32(points.Points[i].Y - (iDistanceA) * Math.Cos(dSlope_c))));
                    if (points.Points.Count > 2)
                    {
                        // === Winkel zwischen Action und Node ===
                        dSlope_d = AngleB(points.Points[i - 1], points.Points[i]); 
                        // dSlope_d runs from node i - 1 to node i, and dSlope_e from node i - 2 to
                        // node i - 1. Both are valid because this branch needs more than two
                        // points, so i is at least 2.
                        dSlope_e = AngleB(points.Points[i - 2], points.Points[i - 1]);

                        double iFN = 1.0;
                        // Unlike the forward loop, iFN here is a single angle, not a difference.
                        // dSlope_e wins when it exceeds 90 degrees, so a dSlope_e of 2.0 rad gives
                        // iFN 2.0.
                        if (dSlope_e * Rad2Deg > 90.0)
                        {
                            iFN = dSlope_e;
                        }
                        else
                        if (dSlope_d * Rad2Deg > 90.0)
                        {
                            iFN = dSlope_d;
                        }
                        else
                        {
                            iFN = 1.0;
                        }

                        // Here the branch tests dSlope_d. The middle-node branch below tests
                        // dSlope_e.
                        if (dSlope_d * Rad2Deg > 90.0)
                        {
                            // Both branches rotate by dSlope_d + dSlope_e around the paint center
                            // and differ only in how they shift the point.
                            RotateTransform rotateTransform1 = new RotateTransform( dSlope_d + dSlope_e, width / 2, height / 2);
                            // The X offset is added here, while the forward loop subtracts it,
                            // which keeps this point on the other side before the rotation.
                            System.Windows.Point P1 = rotateTransform1.Transform(new System.Windows.Point(points.Points[i - 1].X + iFN * (iDistanceA), points.Points[i - 1].Y));
                            pts.Points.Add(P1);
                        }
                        else
                        {
                            RotateTransform rotateTransform1 = new RotateTransform( dSlope_d + dSlope_e, width / 2, height / 2);
                            // Shifts node i - 1 diagonally down and to the right: (200,150) with
                            // distance 20 becomes (220,170) before the rotation.
                            System.Windows.Point P1 = rotateTransform1.Transform(new System.Windows.Point(points.Points[i - 1].X + (iDistanceA), points.Points[i - 1].Y + (iDistanceA)));
                            pts.Points.Add(P1);
                        }
                    }
                    else
                    {
                        // 2 Unterer Punkt bei letztem Match
                        pts.Points.Add(new System.Windows.Point(Convert.ToInt32(points.Points[i - 1].X - (iDistanceB) * Math.Sin(dSlope_c)), Convert.ToInt32(points.Points[i - 1].Y - (iDistanceB) * Math.Cos(dSlope_c))));
                    }
                }
                else
                {
                    // Each middle node adds one point at node i - 1. When i is 1, the plain
                    // perpendicular offset in the else branch supplies the outline's last vertex,
                    // at the first node.
                    if (i > 1)
                    {
                        // === Winkel zwischen Action und Node ===
                        dSlope_d = AngleB(points.Points[i - 1], points.Points[i]);
                        // i > 1 makes sure i - 2 is a valid index.
                        dSlope_e = AngleB(points.Points[i - 2], points.Points[i - 1]);

                        double iFN = 1.0;
                        if (dSlope_e * Rad2Deg > 90.0)
                        {
                            iFN = dSlope_e;
                        }
                        else
                        if (dSlope_d * Rad2Deg > 90.0)
                        {
                            iFN = dSlope_d;
                        }
                        else
                        {
                            iFN = 1.0;
                        }

                        if (dSlope_e * Rad2Deg > 90.0)
                        {        // 1 Oberer Punkt
                            RotateTransform rotateTransform1 = new RotateTransform( dSlope_d + dSlope_e, width / 2, height / 2);
                            // The point sits at node i - 1, so it uses that node's distance,
                            // iDistanceB, not node i's.
                            System.Windows.Point P1 = rotateTransform1.Transform(new System.Windows.Point(points.Points[i - 1].X + iFN * (iDistanceB), points.Points[i - 1].Y));
                            pts.Points.Add(P1);
                        }
                        else
                        {                                 // 2 Oberer Punkt
                            RotateTransform rotateTransform1 = new RotateTransform( dSlope_d + dSlope_e, width / 2, height / 2);
                            System.Windows.Point P1 = rotateTransform1.Transform(new System.Windows.Point(points.Points[i - 1].X + (iDistanceB), points.Points[i - 1].Y + (iDistanceB)));
                            pts.Points.Add(P1);

                        }
                    }
                    else
                    {
                        // 3 Unterer Punkt
                        pts.Points.Add(new System.Windows.Point(Convert.ToInt32(points.Points[i - 1].X - (iDistanceB) * Math.Sin(dSlope_c)), Convert.ToInt32(points.Points[i - 1].Y - (iDistanceB) * Math.Cos(dSlope_c))));
                    }
                }

            }

            // A WPF Polygon closes itself, so the last vertex, the first node's return-side
            // offset, joins back to the first vertex across the start of the route.
            return pts;
        }
    }
}
