using System;

namespace MSPBSL {
    /// <summary>
    /// Reports the progress of a long running operation.
    /// </summary>
    /// <param name="progress">The quantity processed so far.</param>
    /// <param name="total">The total quantity to process.</param>
    public delegate void Progress(long progress, long total);
}
