/*
 * Tracks any number of logical sound sources and plays them through a fixed pool of cues, each
 * built from one sound cue name. Every UpdateAudio call reassigns the pool slots to the playing
 * sources nearest the current camera, applies 3D positioning and per-source distance and pitch
 * adjustments, and stops the cues of slots left empty. The indices returned by AddInstance are
 * permanent handles into the source list, since nothing removes sources. Because sources are
 * structs stored in a List, every setter copies one out, edits it and writes it back; without the
 * write-back the change would be lost.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace MazeRace.Utilities
{
    public class AudioInstancesManager
    {
        /// <summary>
        /// Per-source state set through the public methods and read only by UpdateAudio.
        /// </summary>
        struct InstanceData
        {
            public Matrix Transform;
            public Vector3 PrevPosition;
            public bool bPlaying;
            public float distanceModifier;
            public float pitch;
        }

        /// <summary>
        /// One pool slot. It pairs a cue and an emitter with the source index and camera distance
        /// chosen for it in the current update; an index of -1 means the slot is empty.
        /// </summary>
        struct SoundInstance
        {
            public float distance;
            public int index;
            public AudioEmitter emitter;
            public Cue cue;
        }

        SoundInstance[] m_SoundInstances;
        int m_MaxActualSounds;

        List<InstanceData> m_Instances = new List<InstanceData>();

        public AudioInstancesManager(string soundCueName, int maxActualSounds)
        {
            m_MaxActualSounds = maxActualSounds;
            // A pool size of zero leaves no slots, so UpdateAudio then stops and plays nothing.
            m_SoundInstances = new SoundInstance[m_MaxActualSounds];

            // Setup a sound instance for each actual sound desired.
            for (int i = 0; i < m_MaxActualSounds; ++i)
            {
                m_SoundInstances[i].emitter = new AudioEmitter();
                m_SoundInstances[i].cue = AudioHelper.GetCue(soundCueName);
            }
        }

        /// <summary>
        /// New sources start stopped, with zero modifier and pitch, which UpdateAudio treats as
        /// "leave unchanged". The returned index is the list position; an out-of-range index later
        /// makes the List indexer throw.
        /// </summary>
        public int AddInstance()
        {
            InstanceData instance = new InstanceData();
            instance.bPlaying = false;
            instance.distanceModifier = 0.0f;
            instance.pitch = 0.0f;

            int instanceIndex = m_Instances.Count;
            m_Instances.Add(instance);

            return instanceIndex;
        }

        public void StopInstance(int index)
        {
            InstanceData instance = m_Instances[index];
            instance.bPlaying = false;
            m_Instances[index] = instance; 
        }

        public void PlayInstance(int index, Matrix transform)
        {
            InstanceData instance = m_Instances[index];
            // Keeps the previous position before storing the new transform; both are passed to the
            // emitter setup in UpdateAudio.
            instance.PrevPosition = instance.Transform.Translation;
            instance.Transform = transform;
            instance.bPlaying = true;
            m_Instances[index] = instance;
        }

        public void SetDistanceModifier(int index, float distanceModifier)
        {
            InstanceData instance = m_Instances[index];
            instance.distanceModifier = distanceModifier;
            m_Instances[index] = instance;
        }

        public void SetPitch(int index, float pitch)
        {
            InstanceData instance = m_Instances[index];
            instance.pitch = pitch;
            m_Instances[index] = instance;
        }

        public void UpdateAudio(float deltaMilliSeconds)
        {
            Vector3 cameraPosition = GameGlobals.g_CurrCamera.Transform.Translation;

            int instances = m_Instances.Count;

            // Initialize the sound instance info
            for (int i = 0; i < m_MaxActualSounds; ++i)
            {
                // Pick some initial big number
                m_SoundInstances[i].distance = 10000.0f;
                m_SoundInstances[i].index = -1;
            }

            int index;
            InstanceData instance;
            float distance;
            for (index = 0; index < instances; ++index)
            {
                instance = m_Instances[index];
                if (instance.bPlaying)
                {
                    distance = (cameraPosition - instance.Transform.Translation).Length();

                    // Find a slot for this instance
                    int bestSlot = -1;
                    // Fills empty slots first, in list order. Eviction is needed only once every
                    // slot holds a nearer-assigned source.
                    for (int slot = 0; slot < m_MaxActualSounds; ++slot)
                    {
                        if (m_SoundInstances[slot].index < 0)
                        {
                            bestSlot = slot;
                            break;
                        }
                    }

                    if (bestSlot < 0)
                    {
                        // Evicts the farthest occupied slot that is still farther than this
                        // source. With slots at distances 300 and 800, a source at 500 replaces
                        // the 800 one; a source at 900 finds no slot and stays silent this frame.
                        for (int slot = 0; slot < m_MaxActualSounds; ++slot)
                        {
                            // evict the farthest sound that is farther than this one
                            if (distance < m_SoundInstances[slot].distance
                                && (bestSlot < 0 || m_SoundInstances[slot].distance > m_SoundInstances[bestSlot].distance))
                            {
                                bestSlot = slot;
                            }
                        }
                    }

                    if (bestSlot >= 0)
                    {
                        m_SoundInstances[bestSlot].distance = distance;
                        m_SoundInstances[bestSlot].index = index;
                    }
                }
            }

            

            // Update all the audio instances
            for (int i = 0; i < m_MaxActualSounds; ++i)
            {
                if (m_SoundInstances[i].index < 0)
                {
                    // Unassigned slots are stopped every update, silencing any source that lost
                    // its slot.
                    AudioHelper.Stop(m_SoundInstances[i].cue);
                }
                else
                {
                    InstanceData instanceData = m_Instances[m_SoundInstances[i].index];
                    AudioHelper.SetAudioData(m_SoundInstances[i].emitter, null, instanceData.Transform, instanceData.PrevPosition);
                    AudioHelper.Apply3D(m_SoundInstances[i].cue, GameGlobals.g_CurrCamera.GetAudioListener(), m_SoundInstances[i].emitter);
                    // A modifier of zero means the cue's Distance variable is left as positioning
                    // set it; otherwise it is scaled, so a modifier of 0.5 halves it.
                    if (instanceData.distanceModifier != 0.0f)
                    {
                        float distanceVariable = AudioHelper.GetVariable(m_SoundInstances[i].cue, "Distance");
                        distanceVariable *= instanceData.distanceModifier;
                        AudioHelper.SetVariable(m_SoundInstances[i].cue, "Distance", distanceVariable);
                    }

                    // While a loading story runs, Distance is forced to 3000, overriding any
                    // modifier applied just before.
                    if (GameGlobals.g_GameObject.IsLoadingStoryInProgress()) {
                        AudioHelper.SetVariable(m_SoundInstances[i].cue, "Distance", 3000.0f);
                    }

                    if (instanceData.pitch != 0.0f)
                    {
                        AudioHelper.SetVariable(m_SoundInstances[i].cue, "Pitch", instanceData.pitch);
                    }

                    // Play is called every update for every assigned slot, including slots whose
                    // cue is already playing.
                    AudioHelper.Play(m_SoundInstances[i].cue);
                }
            }
        }
    }
}
