using System;
using System.Collections.Generic;
using System.Linq;
using leak_test_project.Infrastructure;
using leak_test_project.Models;

namespace leak_test_project.Services
{
    /// <summary>
    /// Handles I/O operations for the test sequence using standard DIO
    /// </summary>
    public class IoBoardService
    {
        public List<InOutItem> Inputs { get; private set; } = new List<InOutItem>();
        public List<InOutItem> Outputs { get; private set; } = new List<InOutItem>();
        
        private readonly IDioBoard _dioBoard;

        public IoBoardService(IDioBoard dioBoard)
        {
            _dioBoard = dioBoard;
            LoadFromDioBoard();
        }

        private void LoadFromDioBoard()
        {
            var inputPoints = _dioBoard.GetInputPoints();
            var outputPoints = _dioBoard.GetOutputPoints();

            // Map from DioBoard's I and O tracking, assuming simplified mapped addresses for legacy UI
            int inAddr = 0;
            foreach (var p in inputPoints)
            {
                Inputs.Add(new InOutItem 
                { 
                    Address = $"I{inAddr:D3}", // Arbitrary mapping
                    Name = p.Name, 
                    Description = p.Description,
                    Value = p.Value 
                });
                inAddr++;
            }

            int outAddr = 0;
            foreach (var p in outputPoints)
            {
                Outputs.Add(new InOutItem 
                { 
                    Address = $"O{outAddr:D3}", // Arbitrary mapping
                    Name = p.Name, 
                    Description = p.Description,
                    Value = p.Value 
                });
                outAddr++;
            }
        }
        
        public void RefreshState()
        {
            var inputPoints = _dioBoard.GetInputPoints();
            var outputPoints = _dioBoard.GetOutputPoints();

            // Sync values minimally
            for (int i = 0; i < Math.Min(Inputs.Count, inputPoints.Count); i++)
            {
                Inputs[i].Value = inputPoints[i].Value;
            }
            for (int i = 0; i < Math.Min(Outputs.Count, outputPoints.Count); i++)
            {
                Outputs[i].Value = outputPoints[i].Value;
            }
        }

        public void SetOutput(string pointName, bool value)
        {
            _dioBoard.WriteOutput(pointName, value);
            // Update UI item locally (assuming we have no event listener on DioBoard for this legacy shim)
            var item = Outputs.FirstOrDefault(o => o.Name == pointName);
            if (item != null)
            {
                item.Value = value;
            }
        }

        public void Stop()
        {
            // Legacy behavior compatibility, nothing special here now
        }
    }
}
