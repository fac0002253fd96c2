/*
 * Holds one volume's name, letter, capacity and used amount. The values are set once through the
 * constructor and read through getter-only properties, and no unit is fixed for the two sizes.
 */
using System;

namespace TalvoNo
{
    class Volume
    {
        private string name;
        private string letter;
        private double capacity;
        private double used;

        public Volume(string name, string letter, double capacity, double used)
        {
            this.name = name;
            this.letter = letter;
            this.capacity = capacity;
            this.used = used;
        }

        public string Name
        {
            get { return this.name; }
        }

        public string Letter
        {
            get { return this.letter; }
        }

        public Double Capacity
        {
            get { return this.capacity; }
        }
        public Double Used
        {
            get { return this.used; }
        }
    }
}
