using Gear;
using UnityEngine;

namespace ForgeUI
{
    /// <summary>
    /// A gear icon job's loading, split into a start and a completion, so the job has its results at once and
    /// its model whenever that arrives.
    /// </summary>
    internal static class IconJobLoad
    {
        /// <summary>
        /// Gives the job one result per data, each for the job's gear, and marks its asynchronous load started.
        /// </summary>
        internal static void Begin(GearIconRendering.IconRenderJob job)
        {
            int length = job.datas.Length;
            // One result per data; a job with no datas gets an empty array.
            IconRenderJobResult[] results = new IconRenderJobResult[length];
            for (int i = 0; i < length; i++)
            {
                results[i] = new IconRenderJobResult { gearID = job.gearToRender };
            }

            job.results = results;
            // Results are assigned before the started flag, so anything that sees the flag finds
            // them.
            job.asyncLoadingStarted = true;
        }

        /// <summary>Hands the job its loaded model and marks the load done.</summary>
        internal static void Complete(GearIconRendering.IconRenderJob job, GameObject model)
        {
            job.loadedGearGO = model;
            // The model is set before the done flag, so a done job always has its model.
            job.asyncLoadingDone = true;
        }
    }
}
