/*
 * Returns a guest display name chosen uniformly at random from a fixed list of 24 first names;
 * Unity's integer Random.Range excludes its upper bound, so every index from 0 to 23 can come up.
 */
using HotelTogether.Config;
using HotelTogether.Core;
using Unity.Netcode;
using UnityEngine;

namespace HotelTogether.Guests
{
    public static class GuestNames
    {
        private static readonly string[] Names =
        {
            "Bob", "Karen", "Dave", "Ingrid", "Miguel", "Petra", "Yusuf", "Nora",
            "Klaus", "Sofia", "Hank", "Anika", "Tomas", "Bea", "Otto", "Lena",
            "Sven", "Mira", "Gus", "Rosa", "Pavel", "Zoe", "Rudy", "Hilda"
        };

        public static string Random()
        {
            return Names[UnityEngine.Random.Range(0, Names.Length)];
        }
    }
}
