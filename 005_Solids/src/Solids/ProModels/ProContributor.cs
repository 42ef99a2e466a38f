/*
 * Pairs a user id with a display name to credit someone on a song.
 */
using System;

namespace selbevex.ProModels
{
    public class ProContributor
    {
        public Guid UserId { get; set; }
        public string Name { get; set; }    
    }
}
