/*
 * Builds a RealDioBoard and calls Initialize on it before returning it as IDioBoard. It writes a
 * console line and does not check the outcome of Initialize.
 */
using System;
using leak_test_project.Infrastructure;

namespace leak_test_project.Services
{
    /// <summary>
    /// Factory for creating IDioBoard instances
    /// </summary>
    public static class DioBoardFactory
    {
        public static IDioBoard CreateBoard()
        {
            Console.WriteLine("[DIO Factory] Creating RealDioBoard (Legacy)...");
            var board = new RealDioBoard();
            board.Initialize();
            return board;
        }
    }
}
