/// <summary>
/// Reader result codes: 0 means end of data, -1 try later and -2 horrible error.
/// </summary>
public enum elias_data_reader_results
{
    elias_data_reader_result_endofdata = 0,
    elias_data_reader_result_trylater = -1,
    elias_data_reader_result_horribleerror = -2
}
