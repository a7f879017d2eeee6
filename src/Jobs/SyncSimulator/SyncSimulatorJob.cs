/*
 * Holds the inputs of a simulator sync job: its ID, target simulator, library paths and
 * configuration options, which start as a new instance.
 */
using System.Collections.Generic;
using Saturn.Interfaces;
using Saturn.Models;

namespace Saturn.Jobs.SyncSimulator;

public class SyncSimulatorJob : IJob
{
    public int ID { get; set; }
    public Simulator Simulator { get; set; }
    public List<string> Libraries { get; set; }
    public ConfigurationOptions Configuration { get; set; } = new();

    public SyncSimulatorJob(int id)
    {
        ID = id;
    }
}
