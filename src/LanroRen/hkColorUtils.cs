/*
 * Colour helpers for the state gradients: conversion between RGB and hue, saturation and value
 * (hue in degrees 0-359, saturation and value 0-255), and plain RGB scaling.
 */
using System;
using System.Drawing;

namespace CustomDlgs
{
	public static class hkColorUtils
	{
		public class HSV
		{
			public int Hue;
			public int Saturation;
			public int Value;
		}

		public static HSV ColorToHSV(Color c)
		{
			int max = Math.Max(c.R, Math.Max(c.G, c.B));
			int min = Math.Min(c.R, Math.Min(c.G, c.B));
			int delta = max - min;
			HSV hsv = new HSV();
			hsv.Value = max;
			hsv.Saturation = max == 0 ? 0 : delta * 255 / max;
			if (delta > 0)
			{
				double h;
				if (max == c.R)
					h = (double)(c.G - c.B) / delta;
				else if (max == c.G)
					h = 2 + (double)(c.B - c.R) / delta;
				else
					h = 4 + (double)(c.R - c.G) / delta;
				hsv.Hue = ((int)Math.Round(h * 60) + 360) % 360;
			}
			return hsv;
		}

		public static Color HSVtoColor(HSV hsv)
		{
			double s = hsv.Saturation / 255.0;
			double v = hsv.Value;
			double h = (hsv.Hue % 360) / 60.0;
			int sector = (int)Math.Floor(h);
			double f = h - sector;
			int p = (int)Math.Round(v * (1 - s));
			int q = (int)Math.Round(v * (1 - s * f));
			int t = (int)Math.Round(v * (1 - s * (1 - f)));
			int vi = (int)Math.Round(v);
			switch (sector)
			{
				case 0: return Color.FromArgb(vi, t, p);
				case 1: return Color.FromArgb(q, vi, p);
				case 2: return Color.FromArgb(p, vi, t);
				case 3: return Color.FromArgb(p, q, vi);
				case 4: return Color.FromArgb(t, p, vi);
				default: return Color.FromArgb(vi, p, q);
			}
		}

		// Multiplies red, green and blue by factor, capped at 255; alpha is kept.
		public static Color ScaleColor(Color c, float factor)
		{
			return Color.FromArgb(c.A, Math.Min(255, (int)(c.R * factor)), Math.Min(255, (int)(c.G * factor)), Math.Min(255, (int)(c.B * factor)));
		}
	}
}
