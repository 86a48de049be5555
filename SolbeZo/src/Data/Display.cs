/*
 * Display device record with a model enum, linked to a receiver and connector by id.
 */
using SolbeZo.Shared;
using Newtonsoft.Json;

namespace SolbeZo.Data;

public class Display : AlbetixDevice<eDisplayModel>
{
    public string ReceiverId { get; set; }
    
    public string ConnectorId { get; set; }
}
