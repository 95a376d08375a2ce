Stand-in for the Logstash distribution: the program that the logstash service runs.
