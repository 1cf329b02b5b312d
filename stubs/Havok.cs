/*
 * Stand-in for the Havok runtime: only the members the behaviour editor calls. It does no engine
 * work; it just keeps the default transition event mode and the random seed it is given so they
 * can be read back.
 */
namespace Havok
{
	public class hkbTransitionEffect
	{
		public enum EventMode
		{
			EVENT_MODE_PROCESS_ALL,
			EVENT_MODE_IGNORE_FROM_GENERATOR,
		}
	}

	public static class Methods
	{
		// Same value as the default of the GraphView.RandomNumberSeed setting.
		const int DefaultRandomSeed = 123;

		static hkbTransitionEffect.EventMode s_defaultEventMode = hkbTransitionEffect.EventMode.EVENT_MODE_PROCESS_ALL;
		static int s_randomSeed = DefaultRandomSeed;

		public static void setTransitionEffectDefaultEventMode(hkbTransitionEffect.EventMode mode)
		{
			s_defaultEventMode = mode;
		}

		public static hkbTransitionEffect.EventMode getTransitionEffectDefaultEventMode()
		{
			return s_defaultEventMode;
		}

		public static void setRandomSeed(int seed)
		{
			s_randomSeed = seed;
		}

		public static int getRandomSeed()
		{
			return s_randomSeed;
		}

		public static int getDefaultRandomSeed()
		{
			return DefaultRandomSeed;
		}
	}
}
