/*
 * Registers the assembly with Grasshopper and ties native cache clearing to document solutions.
 * AddDocumentToHandledDocList hooks a document's SolutionEnd once per DocumentID, so each finished
 * solution calls Utility.ClearCacheData. DocumentRemoved unhooks the handler and drops the ID
 * again. The static ID list is shared by all documents and created on first use.
 */
using Grasshopper;
using Grasshopper.Kernel;
using ShapeMap.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ShapeMap
{
    public class ShapeMapInfo : GH_AssemblyInfo
    {
        /// <summary>
        /// A fixed Guid, returned by Id, that identifies this assembly to Grasshopper.
        /// </summary>
        internal static Guid StaticId = new("98ff4066-2da4-46eb-b33b-564729402d22");
        public ShapeMapInfo() { }
        public override string Name { get { return "ShapeMap1.0"; } }
        public override System.Drawing.Bitmap Icon { get { return null; } }
        public override string Description { get { return ""; } }
        public override Guid Id { get { return StaticId; } }
        public override string AuthorName { get { return ""; } }
        public override string AuthorContact { get { return ""; } }
        /// <summary>
        /// This list is null until the first AddDocumentToHandledDocList call, and DocumentRemoved
        /// reads it without a null check.
        /// </summary>
        public static List<Guid> ClearCacheHandledDocList { get; internal set; }
        public static void Document_SolutionEnd(Object sender, GH_SolutionEventArgs e)
        {
            Utility.ClearCacheData();
        }
        public static void AddDocumentToHandledDocList(GH_Document ghDoc)
        {
            if (ClearCacheHandledDocList == null)
            {
                ClearCacheHandledDocList = new List<Guid>();
            }

            Guid id = ghDoc.DocumentID;
            // The Contains check stops SolutionEnd from being attached twice to the same document,
            // which would clear the cache twice per solution.
            if (!ClearCacheHandledDocList.Contains(id))
            {
                ghDoc.SolutionEnd += Document_SolutionEnd;
                // Detached first, so the server holds the removed handler once for all documents.
                Instances.DocumentServer.DocumentRemoved -= DocumentRemoved;
                Instances.DocumentServer.DocumentRemoved += DocumentRemoved;

                ClearCacheHandledDocList.Add(id);
            }
        }
        public static void DocumentRemoved(GH_DocumentServer sender, GH_Document doc)
        {
            if (ClearCacheHandledDocList.Contains(doc.DocumentID))
            {
                // The handler is detached before the ID is removed, so a later re-add of the same
                // document attaches it exactly once.
                doc.SolutionEnd -= Document_SolutionEnd;

                ClearCacheHandledDocList.Remove(doc.DocumentID);
            }
        }
    }
}
