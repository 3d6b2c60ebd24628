-- Placeholder for the AMPFiveMIntegrationServer resource manifest: the resource is built for the
-- game against CitizenFX, which cannot be had here. The module's update copies this file into
-- server-data/resources/AMPFiveMIntegrationServer/.
fx_version 'cerulean'
game 'common'
server_script 'AMPFiveMIntegrationServer.net.dll'
