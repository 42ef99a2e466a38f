/*
 * Wraps a SpriteBatch and tracks whether Begin has been called. Changing blend, sort or sampler
 * state mid-batch therefore ends the batch and restarts it with the new settings. StartBatch and
 * EndBatch must alternate, and calling either one out of turn throws.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace selbevex
{
    public class SpriteBatchManager
    {
        public SpriteBatchManager(SpriteBatch spriteBatch)
        {
            SpriteBatch = spriteBatch;
        }

        public SpriteBatch SpriteBatch { get; set; }

        private BlendState blendState;

        /// <summary>
        /// Setting any of the three states while in a batch ends the current batch and begins a new
        /// one, which flushes everything queued so far.
        /// </summary>
        public BlendState BlendState
        {
            get { return blendState; }
            set
            {
                blendState = value;
                RestartBatch();
            }
        }

        private SpriteSortMode sortMode;

        public SpriteSortMode SortMode
        {
            get { return sortMode; }
            set
            {
                sortMode = value;
                RestartBatch();
            }
        }

        private SamplerState samplerState;

        public SamplerState SamplerState
        {
            get { return samplerState; }
            set
            {
                samplerState = value;
                RestartBatch();
            }
        }

        public bool IsInBatch { get; set; }

        public void RestartBatch()
        {
            if (IsInBatch)
            {
                EndBatch();
                StartBatch();
            }
        }

        /// <summary>
        /// Must be called outside a batch. Inside one, the BlendState setter restarts the batch and
        /// the following StartBatch then throws. A null sampleState keeps the sampler that was set
        /// before.
        /// </summary>
        public void StartBatch( BlendState blend, SamplerState sampleState = null)
        {
            BlendState = blend;
            if (sampleState != null)
            {
                SamplerState = sampleState;
            }
            StartBatch();
        }

        public void StartBatch() {
            if (IsInBatch)
            {
                throw new System.Exception("Already in batch");
            }
            IsInBatch = true;
            // Any state never set is null here, and SpriteBatch.Begin uses its own default for it.
            SpriteBatch.Begin(SortMode, BlendState, SamplerState, null, null, null);
        }


        public void EndBatch()
        {
            if (!IsInBatch)
            {
                throw new System.Exception("Not in batch");
            }
            SpriteBatch.End();
            IsInBatch = false;
        }
    }
}
