// Stand-in for the fiscal printer library's error and text alignment.
using System;

namespace Tremol
{
	public class FPException : Exception
	{
		public int ErrorCode;

		public FPException(int code, string message) : base(message)
		{
			ErrorCode = code;
		}
	}

	public enum FPTextAlign
	{
		Left,
		Right,
		Center
	}
}
