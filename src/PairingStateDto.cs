/*
 * Pairing screen state: a loading flag, a code, a pairing URL, a status that starts as "pending",
 * and an initially empty list of challenge numbers.
 */
using System.Collections.Generic;

namespace RendaTia
{
    public class PairingStateDto
    {
        public bool isLoading { get; set; } = false;
        public string code { get; set; } = "";
        public string pairUrl { get; set; } = "";
        public string status { get; set; } = "pending";
        public List<string> challengeNumbers { get; set; } = new();
    }
}
