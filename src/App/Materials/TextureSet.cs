using System;
using UnityEngine;

namespace App.Materials
{
    internal class TextureSet
    {
        public Texture2D Texture01;
        public Texture2D Texture02;
        public Texture2D Texture03;
        public Texture2D Texture04;
        public Texture2D Texture05;
        public Texture2D Texture06;
        public Texture2D Texture07;
        public Texture2D Texture08;
        public Texture2D Texture09;
        public Texture2D Texture10;
        public Texture2D Texture11;
        public Texture2D Texture12;
        public Texture2D Texture13;
        public Texture2D Texture14;
        public Texture2D Texture15;
        public Texture2D Texture16;
    }
}
