namespace MazeRace
{
    //This class is a buffer where the game stores the render data so it can be used by the renderer, this is to allow the game
    //thread to modify the variables (such as things like character effects, their position, etc...) before the renderer thread
    //has a chance to integrate it, so that a consistent set of data is used during the rendering process.

    //Must use a clone function for deep cloning since cloning the interface won't do it.

    //Rule of thumb: Only store structures or whatnot, do not store textures here. We want to call new/malloc on render data
    //as infrequently as possible, so only re-initialize render data on game init or if we switch to a new level or something.

    public interface IRenderData
    {
        /// <summary>
        /// Must return a copy that shares no mutable state with this instance, so the game thread
        /// can keep changing its data while the renderer reads the clone.
        /// </summary>
        IRenderData Clone();
    }
}
