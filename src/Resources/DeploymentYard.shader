Shader "Ember/DeploymentYard" {}
