/*
 * Enumerator disposal: the constructor stores a starting state in aikk, and Dispose calls aily for
 * states -3, 27 or 28, then clears every held reference.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace PassiveTree;

public static partial class SelfTest
{
	private sealed partial class cma : IEnumerator<object>, IEnumerator, IDisposable
	{
		[DebuggerHidden]
		public cma(int state)
		{
			aikk = state;
		}

		[DebuggerHidden]
		void IDisposable.Dispose()
		{
			int state = aikk;
			// Only these three states lead to aily; any other state skips straight to clearing
			// fields.
			if (state == -3 || state == 27 || state == 28)
			{
				aily();
			}
			aikm = null;
			aikn = null;
			aiko = null;
			aikp = null;
			aikq = null;
			aikr = null;
			aiks = null;
			aila = null;
			ailb = null;
			aile = null;
			ailg = null;
			ailn = null;
			ailo = null;
			ailp = null;
			ailq = null;
			ailt = null;
			ailu = null;
			ailv = null;
			ailw = null;
			ailx = null;
			// Setting -2 last marks the enumerator as disposed after cleanup has run.
			aikk = -2;
		}
	}
}
