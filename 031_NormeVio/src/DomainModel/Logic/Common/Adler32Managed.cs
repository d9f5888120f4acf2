/*
 * Computes an Adler-32 style checksum as a .NET HashAlgorithm: HashCore folds bytes into two
 * running sums modulo 65521, and HashFinal packs those sums into four bytes. RollHash updates an
 * already packed value when a window slides by one byte. The sums carry over between HashCore
 * calls until Initialize resets them.
 */
using System;
using System.Security.Cryptography;

namespace NormeVio.DomainModel.Logic.Common
{
	public class Adler32Managed : HashAlgorithm
	{
		const ushort CHAR_OFFSET = 31;
		const ushort LARGE_PRIME_NUMBER = 65521;
		const ushort HASH_SIZE = 32;

		ushort sum1;
		ushort sum2;

		public Adler32Managed()
		{
			this.Initialize();
		}

		public override int HashSize
		{
			get
			{
				return HASH_SIZE;
			}
		}

		public override void Initialize()
		{
			this.sum1 = 1;
			this.sum2 = 0;
		}

		protected override void HashCore(byte[] array, int startIndex, int count)
		{
			for (int i = startIndex; i < startIndex + count; i++)
			{
				// Each byte is added to sum1, and the new sum1 is added to sum2. For the single
				// byte 97, sum1 goes from 1 to 98 and sum2 from 0 to 98.
				sum1 = (ushort)((sum1 + array[i]) % LARGE_PRIME_NUMBER);
				sum2 = (ushort)((sum1 + sum2) % LARGE_PRIME_NUMBER);
			}
		}

		protected override byte[] HashFinal()
		{
			// sum2 fills the high 16 bits and sum1 the low 16 bits. GetBytes writes them in the
			// machine's byte order.
			uint result = (uint)sum2 << 16 | sum1;
			byte[] convertedToBytes = BitConverter.GetBytes(result);
			return convertedToBytes;
		}

		public uint RollHash(uint adler, byte oldByte, byte newByte, long length)
		{
			byte[] buffer = BitConverter.GetBytes(adler);
			Int32 iAdler = BitConverter.ToInt32(buffer, 0);
			Int32 i1 = (Int32)(iAdler >> 16) & 0xFFFF;
			Int32 i2 = (Int32)(iAdler & 0xFFFF);

			i2 += newByte - oldByte;
			if (i2 >= LARGE_PRIME_NUMBER)
			{
				i2 = i2 - LARGE_PRIME_NUMBER;
			}
			else if (i2 < 0)
			{
				i2 = i2 + LARGE_PRIME_NUMBER;
			}

			i1 = (int)(i1 - length * oldByte + i2 - 1) % LARGE_PRIME_NUMBER;

			if (i1 < 0)
			{
				i1 += LARGE_PRIME_NUMBER;
			}

			int res = (int)((i1 << 16) | i2);
			buffer = BitConverter.GetBytes(res);
			return BitConverter.ToUInt32(buffer, 0);
		}
	}
}
