Stand-in for the Kibana distribution: the program that the kibana service runs.
